using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// ListView 拖动排序：拖动行到另一行的位置，在 ItemsSource 集合中移动该项
    /// </summary>
    public static class ListViewReorderDragDrop
    {
        /// <summary>
        /// The data format is the helper's full type name. DragOver and Drop therefore accept only
        /// drags started by this helper, not files or text.
        /// </summary>
        private static readonly string DataFormat = typeof(ListViewReorderDragDrop).FullName!;

        /// <summary>
        /// Per-ListView state lives in attached properties, so one set of static handlers can serve
        /// any number of lists.
        /// </summary>
        private static readonly DependencyProperty IsAttachedProperty =
            DependencyProperty.RegisterAttached("IsAttached", typeof(bool), typeof(ListViewReorderDragDrop), new PropertyMetadata(false));

        private static readonly DependencyProperty DragStartProperty =
            DependencyProperty.RegisterAttached("DragStart", typeof(Point?), typeof(ListViewReorderDragDrop), new PropertyMetadata(null));

        private static readonly DependencyProperty DragItemProperty =
            DependencyProperty.RegisterAttached("DragItem", typeof(object), typeof(ListViewReorderDragDrop), new PropertyMetadata(null));

        /// <summary>
        /// 挂接拖动排序；重复调用（例如 Loaded 多次触发）只挂接一次
        /// </summary>
        public static void Attach(ListView listView)
        {
            // The flag keeps a second Attach from adding the handlers again, which would run each
            // of them twice per event.
            if (listView is null || (bool)listView.GetValue(IsAttachedProperty))
            {
                return;
            }
            listView.SetValue(IsAttachedProperty, true);
            listView.AllowDrop = true;
            listView.PreviewMouseLeftButtonDown += ListView_PreviewMouseLeftButtonDown;
            listView.PreviewMouseMove += ListView_PreviewMouseMove;
            listView.DragOver += ListView_DragOver;
            listView.Drop += ListView_Drop;
        }

        private static void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListView listView) return;
            var container = FindContainer(listView, e.OriginalSource as DependencyObject);
            // Pressing outside a row clears both values, so a later mouse move never drags a stale
            // item.
            listView.SetValue(DragItemProperty, container is null ? null : listView.ItemContainerGenerator.ItemFromContainer(container));
            listView.SetValue(DragStartProperty, container is null ? null : e.GetPosition(listView));
        }

        private static void ListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not ListView listView) return;
            if (e.LeftButton != MouseButtonState.Pressed ||
                listView.GetValue(DragStartProperty) is not Point start ||
                listView.GetValue(DragItemProperty) is not { } item)
            {
                return;
            }

            Vector diff = e.GetPosition(listView) - start;
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Both values are cleared before DoDragDrop, which blocks until the drop ends. Further
            // moves therefore cannot start a second drag.
            listView.SetValue(DragStartProperty, null);
            listView.SetValue(DragItemProperty, null);
            DragDrop.DoDragDrop(listView, new DataObject(DataFormat, item), DragDropEffects.Move);
        }

        private static void ListView_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private static void ListView_Drop(object sender, DragEventArgs e)
        {
            if (sender is not ListView listView || !e.Data.GetDataPresent(DataFormat)) return;
            // Only a mutable IList ItemsSource can be reordered. Anything else is left unchanged.
            if (listView.ItemsSource is not IList list || list.IsReadOnly || list.IsFixedSize) return;

            object item = e.Data.GetData(DataFormat);
            int oldIndex = list.IndexOf(item);
            // An item that is not in this list is ignored, for example one dragged from another
            // ListView that uses the same helper.
            if (oldIndex < 0) return;

            // Dropping below the last row moves the item to the end.
            var target = FindContainer(listView, e.OriginalSource as DependencyObject);
            int newIndex = target is null ? list.Count - 1 : listView.ItemContainerGenerator.IndexFromContainer(target);
            if (newIndex < 0 || newIndex == oldIndex) return;

            // The item is removed, then inserted at the target's index. Moving A from 0 onto C at
            // 2 in A,B,C,D gives B,C,A,D. Moving D from 3 onto B at 1 gives A,D,B,C. So a row
            // moved down lands after the target, and a row moved up lands before it.
            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);
            listView.SelectedItem = item;
            e.Handled = true;
        }

        private static ListViewItem? FindContainer(ListView listView, DependencyObject? element)
        {
            while (element is not null && element != listView)
            {
                if (element is ListViewItem item)
                {
                    return item;
                }
                // Elements such as a text Run are not Visuals, so their logical parent is used to
                // keep climbing towards the row.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
