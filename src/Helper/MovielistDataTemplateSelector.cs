/*
 * Picks a template for a movie list classification item by its type string. "SkeletonScreen" gets
 * the loading placeholder, and "compilations", "collection" and "collection2" share the category
 * list template. Any other string, a null type, or an item that is not a MovielistClassifyItem
 * gets the plain movie list template.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class MovielistDataTemplateSelector: DataTemplateSelector
    {
        public DataTemplate TempalteMovielist { get; set; }
        public DataTemplate TempalteCatMovielist { get; set; }
        public DataTemplate TemplateSkeletonScreen { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var features = item as MovielistClassifyItem;
            if (features != null)
            {
                // Matching is exact and case-sensitive, so "Collection" takes the default branch.
                switch (features.type)
                {
                    case "SkeletonScreen":
                        return TemplateSkeletonScreen;
                    case "compilations":
                        return TempalteCatMovielist;
                    case "collection":
                        return TempalteCatMovielist;
                    case "collection2":
                        return TempalteCatMovielist;
                    default:
                        return TempalteMovielist;
                }
            }

            return TempalteMovielist;
        }
    }
}
