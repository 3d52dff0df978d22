/*
 * Extension helpers that walk the WPF visual tree and read scroll positions from ScrollChanged
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfToolkit.Controls;

namespace DalroTia.Resources.Helper;
internal static class UIHelper
{
    /// <summary>
    /// Depth-first search that stops descending at a match, so a T nested inside another T is not
    /// returned; a child that is not a FrameworkElement is skipped along with its subtree.
    /// </summary>
    internal static IList<T> FindChildren<T>(this DependencyObject element) where T : FrameworkElement
    {
        List<T> list = new List<T>();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (VisualTreeHelper.GetChild(element, i) is FrameworkElement { } child)
            {
                if (child is T t)
                {
                    list.Add(t);
                }
                else
                {
                    list.AddRange(FindChildren<T>(child));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the nearest ancestor of type T, or null when the chain reaches the root or a parent
    /// that is not a FrameworkElement.
    /// </summary>
    internal static T? FindParent<T>(this DependencyObject element) where T : FrameworkElement
    {
        while (VisualTreeHelper.GetParent(element) is FrameworkElement { } parent)
        {
            if (parent is T t1)
            {
                return t1;
            }
            else
            {
                return FindParent<T>(parent);
            }
        }

        return null;
    }

    internal static bool IsScrollToBottomOrHasSpace(this object p)
    {
        if (p is System.Windows.Controls.ScrollChangedEventArgs e && e.OriginalSource is ScrollViewer sv)
        {
            // The scrollable distance, which is negative when the content is shorter than the
            // viewport. Example: extent 1000, viewport 400 and offset 600 with a downward change
            // counts as bottom.
            var height = sv.ExtentHeight - sv.ViewportHeight;
            if ((Math.Abs(height - sv.VerticalOffset) == 0 && e.VerticalChange > 0) || height < 0)
            {
                return true;
            }
            else if (FindChildren<VirtualizingWrapPanel>(sv).FirstOrDefault() is not null && height == 0)
            {
                return true;
            }
        }
        return false;
    }

    internal static bool IsScrollToTop(object p)
    {
        if (p is System.Windows.Controls.ScrollChangedEventArgs e && e.OriginalSource is ScrollViewer sv)
        {
            // Only an upward move that lands exactly at offset 0 counts.
            if (sv.VerticalOffset == 0 && e.VerticalChange < 0)
            {
                return true;
            }
        }
        return false;
    }
}
