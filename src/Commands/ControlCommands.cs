/*
 * Supplies static Prism commands that XAML binds to for wheel routing, horizontal scrolling and
 * dragging of lists, plus a few app-level actions: opening a target through the shell, raising the
 * main window and exiting. The wheel and drag commands take the RoutedEventArgs of a load event,
 * take the control from its Source and attach handlers to it. The page-button commands instead
 * take the ListView itself as their parameter. Each property getter builds a new DelegateCommand
 * every time it is read. The drag handlers share the two static fields, so one drag origin is held
 * at a time for all lists using them.
 */
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using HandyControl.Tools;

namespace DalroTia.Resources.Commands
{
    public static class ControlCommands
    {
        /// <summary>
        /// Pointer position relative to the list and the scroll offset captured when a drag starts.
        /// Both are static, so one pair serves every list wired by LstDargHorizontalCommand, and
        /// the last press or re-entry wins.
        /// </summary>
        static Point Start;
        static double HorizontalOffset;

        /// <summary>
        /// ScrollViewer内容面板加载
        /// </summary>
        public static DelegateCommand<object> PanelLoadedWheelInterceptCommand => new DelegateCommand<object>(p =>
        {
            if (p is RoutedEventArgs r)
            {
                if (r.Source is Panel element)
                {
                    // Marking the preview handled also marks the paired bubbling MouseWheel, so
                    // controls inside the panel never scroll. The re-raised copy starts at the
                    // panel and bubbles only to it and its ancestors.
                    element.PreviewMouseWheel += delegate (object sender, MouseWheelEventArgs e)
                    {
                        // A new args object is needed because the original is routed as a preview
                        // event. Copying the device, timestamp and delta keeps the wheel step
                        // unchanged.
                        var value = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                        {
                            RoutedEvent = UIElement.MouseWheelEvent,
                            Source = sender
                        };
                        element.RaiseEvent(value);
                        e.Handled = true;
                    };
                }
            }
        });


        /// <summary>
        /// 阻止 ListView 吃掉滚轮事件，把滚轮事件传递给父级
        /// </summary>
        public static DelegateCommand<object> LstPreviewMouseWheelParentCommand => new DelegateCommand<object>(p =>
        {
            if (p is RoutedEventArgs r)
            {
                if (r.Source is ListView element)
                {
                    element.PreviewMouseWheel += delegate (object sender, MouseWheelEventArgs e)
                    {
                        if (sender is ListView senderElement)
                        {
                            // The nearest ScrollViewer above the list receives the wheel, not the
                            // list's own template ScrollViewer, so the outer container scrolls
                            // while the pointer is over the list. If none is found, the event is
                            // left alone and the list handles it normally.
                            ScrollViewer? scrollViewer = senderElement.FindParent<ScrollViewer>();
                            if (scrollViewer != null)
                            {
                                var value = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                                {
                                    RoutedEvent = UIElement.MouseWheelEvent,
                                    Source = sender
                                };
                                scrollViewer.RaiseEvent(value);
                                e.Handled = true;
                            }
                        }
                    };
                }
            }
        });
        /// <summary>
        /// 阻止 ListView 吃掉滚轮事件，用滚轮控制内部ScrollViewer横滚
        /// </summary>
        public static DelegateCommand<object> LstPreviewMouseWheelHorizontalCommand => new DelegateCommand<object>(p =>
        {
            if (p is RoutedEventArgs r)
            {
                if (r.Source is ListView element)
                {
                    // Loaded fires again each time the list re-enters the visual tree; the handler
                    // is taken off first so the list keeps one and scrolls one line per notch.
                    element.PreviewMouseWheel -= LstPreviewMouseWheelHorizontal;
                    element.PreviewMouseWheel += LstPreviewMouseWheelHorizontal;
                }
            }
        });
        /// <summary>
        /// Turns each wheel notch into one horizontal line step on the list's inner ScrollViewer. A
        /// positive Delta (wheel turned away from the user, typically 120) moves left, a negative
        /// one moves right, and zero does nothing. The event is not marked handled.
        /// </summary>
        static void LstPreviewMouseWheelHorizontal(object sender, MouseWheelEventArgs e)
        {
            if (sender is ListView senderElement)
            {
                ScrollViewer? scrollViewer = senderElement.FindChildren<ScrollViewer>().FirstOrDefault();
                if (scrollViewer != null)
                {
                    if (scrollViewer != null)
                    {
                        var line = e.Delta;
                        if (line > 0)
                        {
                            scrollViewer.LineLeft();
                        }
                        if (line < 0)
                        {
                            scrollViewer.LineRight();
                        }
                        // Snaps the vertical offset back to the top after each horizontal step.
                        scrollViewer.ScrollToTop();
                    }
                }
            }
        }

        /// <summary>
        /// 拖动列表
        /// </summary>
        public static DelegateCommand<object> LstDargHorizontalCommand => new DelegateCommand<object>(p =>
        {
            if (p is RoutedEventArgs r)
            {
                if (r.Source is ListView element)
                {
                    // Captures the drag origin on any button press inside the list, before the
                    // child items see the press.
                    element.PreviewMouseDown += delegate (object sender, MouseButtonEventArgs e)
                    {
                        if (sender is ListView senderElement)
                        {
                            ScrollViewer? scrollViewer = senderElement.FindChildren<ScrollViewer>().FirstOrDefault();
                            if (scrollViewer != null)
                            {
                                Start = e.GetPosition(senderElement);
                                HorizontalOffset = scrollViewer.HorizontalOffset;
                            }
                        }
                    };
                    // Re-entering the list with the left button still held restarts the drag from
                    // the entry point, so the list does not jump by the distance travelled outside
                    // it.
                    element.MouseEnter += delegate (object sender, MouseEventArgs e)
                    {
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            if (sender is ListView senderElement)
                            {
                                ScrollViewer? scrollViewer = senderElement.FindChildren<ScrollViewer>().FirstOrDefault();
                                if (scrollViewer != null)
                                {
                                    Start = e.GetPosition(senderElement);
                                    HorizontalOffset = scrollViewer.HorizontalOffset;
                                }
                            }
                        }
                    };
                    element.MouseMove += delegate (object sender, MouseEventArgs e)
                    {
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            if (sender is ListView senderElement)
                            {
                                ScrollViewer? scrollViewer = senderElement.FindChildren<ScrollViewer>().FirstOrDefault();
                                if (scrollViewer != null)
                                {
                                    // The offset moves opposite to the pointer, so the content
                                    // follows the cursor. Pressed at X=100 with offset 50, moving
                                    // to X=70 gives vt.X=-30 and a new offset of 30+50=80.
                                    var vt = e.GetPosition(senderElement) - Start;
                                    scrollViewer.ScrollToHorizontalOffset(-vt.X + HorizontalOffset);
                                }
                            }
                        }
                    };
                    // Same upward wheel forwarding as LstPreviewMouseWheelParentCommand, so the
                    // wheel scrolls the outer container while dragging handles the horizontal
                    // axis.
                    element.PreviewMouseWheel += delegate (object sender, MouseWheelEventArgs e)
                    {
                        if (sender is ListView senderElement)
                        {
                            ScrollViewer? scrollViewer = senderElement.FindParent<ScrollViewer>();
                            if (scrollViewer != null)
                            {
                                var value = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                                {
                                    RoutedEvent = UIElement.MouseWheelEvent,
                                    Source = sender
                                };
                                scrollViewer.RaiseEvent(value);
                                e.Handled = true;
                            }
                        }
                    };
                }
            }
        });
        /// <summary>
        /// The parameter must be the ListView itself. Each click moves its inner ScrollViewer one
        /// viewport width to the left.
        /// </summary>
        public static DelegateCommand<object> BtnClickWheelLineLeftHorizontalCommand => new DelegateCommand<object>(p =>
        {
            if (p is ListView element)
            {
                ScrollViewer? scrollViewer = element.FindChildren<ScrollViewer>().FirstOrDefault();
                if (scrollViewer != null)
                {
                    scrollViewer.PageLeft();
                }
            }
        });
        /// <summary>
        /// Mirror of the left button: one viewport width to the right. Does nothing if the
        /// parameter is not a ListView or the list has no inner ScrollViewer.
        /// </summary>
        public static DelegateCommand<object> BtnClickWheelLineRightHorizontalCommand => new DelegateCommand<object>(p =>
        {
            if (p is ListView element)
            {
                ScrollViewer? scrollViewer = element.FindChildren<ScrollViewer>().FirstOrDefault();
                if (scrollViewer != null)
                {
                    scrollViewer.PageRight();
                }
            }
        });
        /// <summary>
        /// process
        /// </summary>
        public static DelegateCommand<object> ProcessStartCommand => new DelegateCommand<object>(p =>
        {
            // With UseShellExecute, the parameter's string form is handed to the shell, so a URL,
            // file or folder opens in its default handler. A null parameter becomes an empty
            // string.
            Process.Start(new ProcessStartInfo($"{p}")
            {
                UseShellExecute = true,
            });
        });
        /// <summary>
        /// 激活显示窗口
        /// </summary>
        public static DelegateCommand<object> SetWindowToForegroundCommand => new DelegateCommand<object>(p =>
        {
            // Acts only when a main window exists and is hidden or collapsed. A window that is
            // already visible is left as it is.
            if (System.Windows.Application.Current.MainWindow != null)
            {
                if (System.Windows.Application.Current.MainWindow.Visibility != Visibility.Visible)
                {
                    WindowHelper.SetWindowToForeground(System.Windows.Application.Current.MainWindow);
                }
            }
        });
        public static DelegateCommand<object> ExitCommand => new DelegateCommand<object>(p =>
        {
            // Kill ends the process at once, without running shutdown events or disposal.
            Process.GetCurrentProcess().Kill();
            Environment.Exit(0);
        });
        public static DelegateCommand<object> EventArgsHandleCommand => new DelegateCommand<object>(p =>
        {
            if (p is RoutedEventArgs e)
            {
                // Marks the routed event handled, so later handlers registered without
                // handledEventsToo skip it. Other parameter types are ignored.
                e.Handled = true;
            }
        });
        public static DelegateCommand<object> LeftClickContextMenuCommand => new DelegateCommand<object>(p =>
        {
            //鼠标左击，触发右键依附要显示的窗口
            // Sends a synthetic right press and release at the cursor, opening the context menu on
            // a left click.
            User32Class.mouse_event((int)(MouseMessage.MOUSEEVENTF_RIGHTDOWN | MouseMessage.MOUSEEVENTF_RIGHTUP), 0, 0, 0, 0);
        });
    }
}
