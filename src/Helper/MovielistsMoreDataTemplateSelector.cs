/*
 * Chooses between two templates by MovielistItem.lid. A nonzero lid gets TempalteMoreList, while
 * lid 0 and any item that is not a MovielistItem get TempalteCatMoreList.
 */
using System.Windows;
using System.Windows.Controls;
using DalroTia.Resources.Models;

namespace DalroTia.Resources.Helper
{
    public class MovielistsMoreDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TempalteMoreList { get; set; }
        public DataTemplate TempalteCatMoreList { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var features = item as MovielistItem;
            if (features != null)
            {
                if (features.lid != 0)
                {
                    return TempalteMoreList;
                }
                else
                {
                    return TempalteCatMoreList;
                }
            }

            return TempalteCatMoreList;
        }
    }
}
