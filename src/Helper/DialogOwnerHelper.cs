/*
 * Keeps custom dialogs from opening behind a player window by choosing their Owner and raising the
 * player again after they close. DialogOwnerHelper keeps the last player window in static fields,
 * as a weak reference plus a UTC timestamp, and Resolve weighs that against whichever application
 * window is active. DialogOwnerBehavior is an attached property. Enabling it on a Window hooks
 * SourceInitialized and Closed, assigns an Owner from Resolve at once and again when the handle is
 * created, and on close calls RestoreZOrderAfterDialog so the player and its overlays return to
 * the top.
 */
using System.Windows;
using System.Windows.Interop;
using DalroTia.Views;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 为自定义对话框窗口设置正确的 Owner，避免 Owner 为空时对话框被隐藏在播放器下层：
    /// <see cref="Remember"/> 记录最近播放器；<see cref="Resolve"/> 解析当前
    /// 绑定的对话框 Owner；<see cref="RestoreZOrder"/> 在对话框关闭后重新抬升播放器窗口。
    /// </summary>
    internal static class DialogOwnerHelper
    {
        /// <summary>
        /// A weak reference, so this static cache does not keep a closed player alive.
        /// GetLastPlayerChrome returns null once the target is collected, hidden or minimized.
        /// </summary>
        private static WeakReference<Window>? _lastPlayerChrome;
        /// <summary>
        /// Starts at MinValue so preferChrome in Resolve stays false until Remember has succeeded
        /// once.
        /// </summary>
        private static DateTime _lastPlayerInteractionUtc = DateTime.MinValue;
        /// <summary>
        /// If Remember runs and Resolve follows 4 s later, the cached player is preferred. At 6 s
        /// it no longer is.
        /// </summary>
        private static readonly TimeSpan RecentInteraction = TimeSpan.FromSeconds(5);

        /// <summary>记录最近的播放器主窗口或遮罩层，供对话框 Owner 绑定与关闭后恢复 Z 序。</summary>
        public static void Remember(Window? window)
        {
            // Climbs from an overlay to its player first, so a click on an overlay records the
            // player beneath. A window that is not a visible, non-minimized player leaves the
            // earlier memory untouched.
            Window? chrome = ResolvePlayerChrome(window);
            if (!IsPlayerChrome(chrome) || !IsUsableOwner(chrome))
                return;

            _lastPlayerChrome = new WeakReference<Window>(chrome!);
            _lastPlayerInteractionUtc = DateTime.UtcNow;
        }

        /// <summary>从用户点击的可视元素所在窗口记录播放器（工具栏按钮优先）。</summary>
        public static void RememberFromVisual(DependencyObject? visual)
        {
            if (visual == null) return;
            Remember(Window.GetWindow(visual));
        }

        /// <summary>
        /// Tries these in order: an active player, or an active overlay whose Owner chain reaches
        /// one. Next comes the remembered player, if touched within five seconds while the active
        /// window is null, a main shell or an overlay. Then the end of the active window's Owner
        /// walk, then the active window itself, and finally Application.MainWindow, which may be
        /// null.
        /// </summary>
        public static Window? Resolve()
        {
            Window? cached = GetLastPlayerChrome();
            bool preferChrome = cached != null && DateTime.UtcNow - _lastPlayerInteractionUtc < RecentInteraction;

            // 优先使用当前激活窗口。
            List<Window> windows = Application.Current?.Windows.OfType<Window>().ToList() ?? [];
            // When another application has focus no window here is active, so activeWindow and
            // activeChrome are null and only the cached player or MainWindow can come back.
            Window? activeWindow = windows.FirstOrDefault(w => w.IsActive);
            Window? activeChrome = ResolvePlayerChrome(activeWindow);
            if (IsPlayerChrome(activeChrome) && IsUsableOwner(activeChrome))
                return activeChrome;

            // 用户刚在播放器标题栏/控制条操作时，优先锚定播放器（主窗口等临时激活不覆盖）。
            if (preferChrome && IsUsableOwner(cached) &&
                (activeWindow == null || IsMainShell(activeWindow) || IsOverlayLike(activeWindow)))
                return cached;

            // Reached when the Owner walk stopped at a non-player window. For an ordinary window
            // that is the window itself; for an overlay owned by a main window it is that main
            // window.
            if (IsUsableOwner(activeChrome))
                return activeChrome;

            if (IsUsableOwner(activeWindow))
                return activeWindow;

            return Application.Current?.MainWindow;
        }

        /// <summary>
        /// 关闭对话框后，将播放器主窗口重新顶到最前。
        /// 可选激活播放器窗口，用户点击窗口内按钮时避免窗口瞬间盖到其他应用上。
        /// </summary>
        public static void RestoreZOrder(Window? window, bool activate = false)
        {
            // ResolvePlayerChrome returns a non-null window for any non-null input, so the
            // remembered player is consulted only when window is null.
            Window? chrome = ResolvePlayerChrome(window) ?? GetLastPlayerChrome();
            // Returns early unless User32Class.IsForegroundOwnedByCurrentProcess reports true.
            if (!IsUsableOwner(chrome) || !User32Class.IsForegroundOwnedByCurrentProcess())
                return;

            Window target = chrome!;
            // Overlays are raised after the player so they stay above it. Activate can reorder
            // windows, so they are raised a second time when activate is set. Exceptions are
            // swallowed inside raise.
            void raise()
            {
                try
                {
                    nint handle = new WindowInteropHelper(target).Handle;
                    // WindowInteropHelper reports a zero handle when the window has no Win32
                    // window yet or no longer has one, so there is nothing to raise.
                    if (handle == nint.Zero)
                        return;

                    User32Class.BringWindowToTopOfZOrder(handle);
                    RaiseOwnedOverlayWindows(target);

                    if (activate)
                    {
                        target.Activate();
                        RaiseOwnedOverlayWindows(target);
                    }
                }
                catch
                {
                }
            }

            // Off the UI thread the raise is queued on the window's dispatcher and runs after this
            // method has returned.
            if (target.Dispatcher.CheckAccess())
                raise();
            else
                target.Dispatcher.BeginInvoke(raise);
        }

        /// <summary>
        /// Called from DialogOwnerBehavior when a dialog closes, passing the dialog's Owner. If
        /// that Owner's chain does not reach a player, the remembered player is raised instead,
        /// with activation. With neither, RestoreZOrder does nothing.
        /// </summary>
        public static void RestoreZOrderAfterDialog(Window? dialogOwner)
        {
            Window? chrome = ResolvePlayerChrome(dialogOwner);
            if (!IsPlayerChrome(chrome))
                chrome = GetLastPlayerChrome();
            RestoreZOrder(chrome, activate: true);
        }

        /// <summary>解析到 MPV/VLC/FFmpeg 播放器主窗口（沿遮罩层的 Owner 链向上查找）。</summary>
        public static Window? ResolvePlayerChrome(Window? window)
        {
            // Examines at most eight windows, moving up only through overlay-like windows that
            // have an Owner, and stops at the first player window.
            Window? w = window;
            int depth = 0;
            for (; w != null && depth++ < 8; w = w.Owner)
            {
                if (IsPlayerChrome(w))
                    return w;

                if (!IsOverlayLike(w) || w.Owner == null)
                    break;
            }

            // w is non-null whenever window is, so the result is null only for null input. A walk
            // that ends on a non-player returns that window, for example the main window owning an
            // overlay.
            return w ?? window;
        }

        private static Window? GetLastPlayerChrome()
        {
            if (_lastPlayerChrome != null && _lastPlayerChrome.TryGetTarget(out Window? w) && IsUsableOwner(w))
                return w;

            return null;
        }

        private static bool IsPlayerChrome(Window? window)
        {
            // Only these three player types count; overlays are recognised separately by
            // IsOverlayLike.
            return window is PlayerMpvWindow or PlayerVlcWindow or PlayerFFmpegWindow;
        }

        private static bool IsMainShell(Window window)
        {
            return window is MainWindow or MainCefWindow;
        }

        /// <summary>w2g picker 等：无任务栏、有 Owner、无边框样式的遮罩。</summary>
        private static bool IsOverlayLike(Window window)
        {
            // All three conditions must hold. A borderless window that shows in the taskbar or has
            // no Owner is not treated as an overlay.
            return !window.ShowInTaskbar && window.Owner != null && window.WindowStyle == WindowStyle.None;
        }

        /// <summary>同时抬升挂靠在该窗口下的遮罩（WatchTogether、Rose context 等）。</summary>
        private static void RaiseOwnedOverlayWindows(Window chrome)
        {
            try
            {
                if (Application.Current == null)
                    return;

                foreach (Window overlay in Application.Current.Windows)
                {
                    // Only visible overlays owned directly by chrome are raised. An overlay owned
                    // by another overlay is skipped.
                    if (overlay.Owner != chrome || !IsOverlayLike(overlay) || !overlay.IsVisible)
                        continue;

                    nint overlayHandle = new WindowInteropHelper(overlay).Handle;
                    User32Class.BringWindowToTopOfZOrder(overlayHandle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// NotNullWhen(true) tells the compiler the argument is non-null after a true result, which
        /// lets callers return or dereference it without further checks.
        /// </summary>
        private static bool IsUsableOwner([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Window? window)
            => window != null && window.IsVisible && window.WindowState != WindowState.Minimized;
    }

    /// <summary>
    /// 附加到 Window 上，检测 Owner 为空时自动赋值，防止播放器置顶后确认对话框被遮挡不可见。
    /// 用法：在 Window 上添加 xmlns:helper="clr-namespace:DalroTia.Resources.Helper" helper:DialogOwnerBehavior.Enabled="True"
    /// </summary>
    public static class DialogOwnerBehavior
    {
        /// <summary>
        /// Defaults to false. OnEnabledChanged ignores a true value set on anything other than a
        /// Window.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DialogOwnerBehavior),
                new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window window) return;

            // WPF calls this only when the value really changes, so setting true twice does not
            // attach the handlers twice.
            if ((bool)e.NewValue)
            {
                // 在窗口句柄创建前赋值 Owner（必须在 SourceInitialized 或 Loaded 中进行）
                window.SourceInitialized += Window_SourceInitialized;
                window.Closed += Window_Closed;
                // Covers a window enabled after creation. SourceInitialized repeats the attempt
                // once the handle exists, when a different window may be active.
                TryAssignOwner(window);
            }
            else
            {
                window.SourceInitialized -= Window_SourceInitialized;
                window.Closed -= Window_Closed;
            }
        }

        private static void Window_SourceInitialized(object? sender, EventArgs e)
        {
            if (sender is Window window)
                TryAssignOwner(window);
        }

        private static void Window_Closed(object? sender, EventArgs e)
        {
            // Owner is read at close time, so the window raised is the one the dialog was actually
            // bound to, or the remembered player.
            if (sender is Window window)
                DialogOwnerHelper.RestoreZOrderAfterDialog(window.Owner);
        }

        private static void TryAssignOwner(Window dialog)
        {
            Window? resolved = DialogOwnerHelper.Resolve();
            // A window cannot own itself, and Resolve can return the dialog when the dialog is the
            // active window.
            if (resolved == null || resolved == dialog)
                return;

            if (dialog.Owner == resolved)
                return;

            // 同一 Owner 来回切换会让 Windows 错误地把对话框和播放器放进同一顶层层叠序列。
            try
            {
                // Setting Owner can throw, for example on a circular owner chain. The exception is
                // swallowed and the dialog keeps its current Owner.
                dialog.Owner = resolved;
            }
            catch
            {
            }
        }
    }
}
