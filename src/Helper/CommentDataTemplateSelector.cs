/*
 * Picks the WPF data template for a comment row from its numeric CommentType. Values 1, 2 and 3
 * select the parent, self and reply templates, and everything else gets the self template.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class CommentDataTemplateSelector: DataTemplateSelector
    {
        public DataTemplate TempalteParent { get; set; }
        public DataTemplate TempalteSelf { get; set; }
        public DataTemplate TempalteSon { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null item or one that is not a CommentModel skips the switch and lands on
            // TempalteSelf at the end.
            if (item is CommentModel model)
            {
                switch (model.CommentType)
                {
                    case 2:
                        //自己
                        return TempalteSelf;
                    case 1:
                        //根
                        return TempalteParent;
                    case 3:
                        //回复
                        return TempalteSon;
                    // Values outside 1 to 3, such as 0 or 4, render as the user's own comment.
                    default:
                        return TempalteSelf;

                }
            }

            return TempalteSelf;
        }
    }
}
