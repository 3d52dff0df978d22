/*
 * Gives the subtitle language tab whose language is exactly "More" the country template, and all
 * other items the default template.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 语言
    /// </summary>
    public class TabControlContentTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TempalteDefault { get; set; }
        public DataTemplate TempalteCountry { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var features = item as SubtitleLangItemModel;
            // The comparison is ordinal and case-sensitive, and a null language throws instead of
            // falling back.
            if (features != null && features.language.Equals("More"))
            {
                return TempalteCountry;
            }
            return TempalteDefault;
        }
    }
}
