/*
 * Attached property that, on any Popup where it is true, keeps the popup's own window from staying
 * topmost unless its host window is topmost. On open it remembers the anchor with
 * DialogOwnerHelper. Then, at Loaded priority, it clears the topmost style on the popup's window,
 * raises it and installs a WM_WINDOWPOSCHANGING hook that turns topmost placement requests into
 * plain top-of-z-order ones. The hook is kept in a private attached property, so it is added once
 * and removed on close or when the property is set to false. On close it either raises other
 * enabled popups still open under the host or restores the host's z-order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalroTia.Resources.Extensions;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Keep a Popup windowed, but do not let it hold the process Topmost z-order.
    /// Popup can inherit owner exStyle; we strip it on the live popup window, not only PopupRoot.
    /// </summary>
    public static class PopupNonTopmost
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PopupNonTopmost),
                new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        /// <summary>
        /// Holds the hook delegate added to the popup's HwndSource, so Unhook can remove that exact
        /// instance.
        /// </summary>
        private static readonly DependencyProperty HookProperty =
            DependencyProperty.RegisterAttached("Hook", typeof(HwndSourceHook), typeof(PopupNonTopmost),
                new PropertyMetadata(null));

        /// <summary>
        /// Win32 insert-after values for topmost placement and plain top placement, as used in
        /// WINDOWPOS.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new(-1);
        private static readonly IntPtr HWND_TOP = new(0);

        private const int WM_WINDOWPOSCHANGING = 0x0046;

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Popup popup)
                return;

            // Setting true only subscribes, so the popup is handled the next time it opens;
            // setting false also removes any installed hook.
            if (e.NewValue is true)
            {
                popup.Opened += Popup_Opened;
                popup.Closed += Popup_Closed;
            }
            else
            {
                popup.Opened -= Popup_Opened;
                popup.Closed -= Popup_Closed;
                Unhook(popup);
            }
        }

        private static void Popup_Opened(object? sender, EventArgs e)
        {
            if (sender is not Popup popup)
                return;

            var anchor = popup.PlacementTarget ?? popup;
            DialogOwnerHelper.RememberFromVisual(anchor);

            // Deferred because the popup's window may not exist yet when Opened fires; Apply also
            // rechecks IsOpen in case the popup closed meanwhile.
            popup.Dispatcher.BeginInvoke(() => Apply(popup), DispatcherPriority.Loaded);
        }

        private static void Popup_Closed(object? sender, EventArgs e)
        {
            if (sender is not Popup popup)
                return;

            var anchor = popup.PlacementTarget ?? popup;
            var host = Window.GetWindow(anchor) ?? FindOwnerWindow(popup);
            Unhook(popup);

            // While another enabled popup under the same host is still open, that popup is raised
            // again instead of the host being restored.
            if (HasOpenNonTopmostPopup(host))
            {
                popup.Dispatcher.BeginInvoke(() => BringOpenPopupsToFront(host), DispatcherPriority.ContextIdle);
                return;
            }
            // The host is restored now and once more at ContextIdle, after pending layout and
            // focus work has run.
            DialogOwnerHelper.RestoreZOrder(host, activate: false);
            popup.Dispatcher.BeginInvoke(() => DialogOwnerHelper.RestoreZOrder(host, activate: false),
                DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Raise a windowed popup in global Z-order only (does not change its exStyle,
        /// too costly / flaky for short-lived menus).
        /// </summary>
        public static void BringVisualToFront(Visual visual)
        {
            if (PresentationSource.FromVisual(visual) is not HwndSource hwndSource)
                return;
            // Topmost windows are left as they are.
            if (User32Class.IsWindowTopMost(hwndSource.Handle))
                return;
            User32Class.BringWindowToTopOfZOrder(hwndSource.Handle);
        }

        private static bool HasOpenNonTopmostPopup(DependencyObject? root)
        {
            foreach (var popup in EnumeratePopups(root))
            {
                if (popup.IsOpen && GetEnabled(popup))
                    return true;
            }

            return false;
        }

        private static void BringOpenPopupsToFront(DependencyObject? root)
        {
            foreach (var popup in EnumeratePopups(root))
            {
                // Skips popups that are closed, disabled or have no content to find a window from.
                if (!popup.IsOpen || !GetEnabled(popup) || popup.Child is null)
                    continue;
                BringVisualToFront(popup.Child);
            }
        }

        private static IEnumerable<Popup> EnumeratePopups(DependencyObject? root)
        {
            if (root is null)
                yield break;

            // A popup's Child is searched as well as its logical children, so popups nested inside
            // open popups are found.
            if (root is Popup popup)
            {
                yield return popup;
                if (popup.Child is not null)
                {
                    foreach (var nested in EnumeratePopups(popup.Child))
                        yield return nested;
                }
            }

            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject depObj)
                {
                    foreach (var nested in EnumeratePopups(depObj))
                        yield return nested;
                }
            }
        }

        private static void Apply(Popup popup)
        {
            if (!popup.IsOpen || popup.Child is null)
                return;

            if (PresentationSource.FromVisual(popup.Child) is not HwndSource hwndSource)
                return;

            var anchor = popup.PlacementTarget ?? popup;
            var host = Window.GetWindow(anchor) ?? FindOwnerWindow(popup);
            // Under a topmost host the popup stays topmost, and any earlier hook is removed.
            if (host?.Topmost == true)
            {
                Unhook(popup);
                return;
            }

            User32Class.ClearWindowTopMost(hwndSource.Handle);
            User32Class.BringWindowToTopOfZOrder(hwndSource.Handle);

            // If the popup was already hooked on an earlier open, the style was cleared again
            // above but no second hook is added.
            if (popup.GetValue(HookProperty) is HwndSourceHook)
                return;

            HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg != WM_WINDOWPOSCHANGING)
                    return IntPtr.Zero;

                var anchor = popup.PlacementTarget ?? popup;
                var host = Window.GetWindow(anchor) ?? FindOwnerWindow(popup);
                // The host is looked up on every message, so the rewrite stops as soon as the host
                // becomes topmost.
                if (host?.Topmost == true)
                    return IntPtr.Zero;

                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                // Only a topmost request is changed: it becomes HWND_TOP and is written back in
                // place, and handled stays false so normal processing continues with the edited
                // values.
                if (pos.hwndInsertAfter == HWND_TOPMOST)
                {
                    pos.hwndInsertAfter = HWND_TOP;
                    Marshal.StructureToPtr(pos, lParam, false);
                }

                return IntPtr.Zero;
            };

            hwndSource.AddHook(hook);
            popup.SetValue(HookProperty, hook);
        }

        private static void Unhook(Popup popup)
        {
            if (popup.GetValue(HookProperty) is not HwndSourceHook hook)
                return;

            // If the popup's window is already gone, only the stored hook is cleared.
            if (popup.Child is not null &&
                PresentationSource.FromVisual(popup.Child) is HwndSource hwndSource)
            {
                hwndSource.RemoveHook(hook);
            }

            popup.ClearValue(HookProperty);
        }

        private static Window? FindOwnerWindow(DependencyObject? start)
        {
            var hop = start;
            while (hop is not null)
            {
                if (hop is Window w)
                    return w;
                var parent = LogicalTreeHelper.GetParent(hop);
                // Falls back to the visual parent where the logical tree ends, and to the main
                // window, which may be null, when no Window is found.
                if (parent is null && hop is Visual vis)
                    parent = VisualTreeHelper.GetParent(vis);
                hop = parent;
            }

            return Application.Current?.MainWindow;
        }

        /// <summary>
        /// Mirrors the Win32 WINDOWPOS layout field by field; the order and types must stay as they
        /// are for PtrToStructure and StructureToPtr to work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int flags;
        }
    }
}
