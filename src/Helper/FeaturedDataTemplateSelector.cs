/*
 * Maps a featured-page section to a template by its numeric box_type. -1 is the skeleton
 * placeholder, 0 an ad, 1 a movie, 2 TV, 4 continue watching, 6 a category and 7 a ranking list.
 * Items that are not FeaturedLstModel use the movie template.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class FeaturedDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TemplateSkeletonScreen { get; set; }
        public DataTemplate TempalteAD { get; set; }
        public DataTemplate TempalteContinue { get; set; }
        public DataTemplate TempalteMovie { get; set; }
        public DataTemplate TempalteTV { get; set; }
        public DataTemplate TempalteList { get; set; }
        public DataTemplate TempalteCat { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null item or another type yields null from the as-cast and skips the switch.
            var features = item as FeaturedLstModel;
            if (features != null)
            {
                switch (features.box_type)
                {
                    case -1:
                        return TemplateSkeletonScreen;
                    case 0:
                        //广告
                        return TempalteAD;
                    case 1:
                        //影片
                        return TempalteMovie;
                    case 2:
                        //剧集
                        return TempalteTV;
                    case 4:
                        //继续观看
                        return TempalteContinue;
                    case 6:
                        //分类
                        return TempalteCat;
                    case 7:
                        //榜单
                        return TempalteList;
                    // Values with no case, such as 3, 5 or 8, render with the movie template
                    // rather than failing.
                    default:
                        return TempalteMovie;

                }
            }

            return TempalteMovie;
        }
    }
}
