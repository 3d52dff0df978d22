/*
 * Hosts the mpv video in a native child window and lays the player controls over it in a separate
 * borderless window (`_chrome`) owned by this one, kept aligned on every move and resize. Other
 * view models drive the window through `MessageSentEvent`, filtered to this window's key, and
 * `OnMessageReceived` acts on the first key it recognises. A background watchdog, started once the
 * native handle exists, drops Topmost whenever the UI thread stops answering. Closing can come
 * from the window itself, the controls window, a message or the Ctrl+Shift+W chord, and each path
 * shuts down the player client and video view, closes the controls window and releases Topmost.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Helper.Mpv;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using DalroTia.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace DalroTia.Views
{
    public partial class PlayerMpvWindow : Window
    {
        /// <summary>
        /// Native handle of this window, zero until SourceInitialized runs; later used for raw
        /// close and topmost calls that bypass WPF.
        /// </summary>
        private nint _hwnd = IntPtr.Zero;
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Cancels the watchdog loop; null while no watchdog runs.
        /// </summary>
        private CancellationTokenSource _topmostWatchdogCts;
        /// <summary>
        /// Set by the first ForceClosePlayer call so a repeated call takes the raw native path.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// Borderless window that carries CtrPlayerView; it is created here but shown only in
        /// Loaded, after its Owner is set.
        /// </summary>
        private readonly Window _chrome;
        /// <summary>
        /// Set just before this window closes the controls window, so that window's Closed handler
        /// does not call Close on this one again.
        /// </summary>
        private bool _chromeClosing;

        public PlayerMpvWindow(
            IContainerExtension container,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialog)
        {
            InitializeComponent();

            // The native video child is not rendered inside a layered window, so this window stays
            // opaque and only the controls window uses transparency.
            AllowsTransparency = false;

            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // The native mpv child is drawn over any WPF content of this window, so the player
            // controls live in a borderless transparent window owned by this one and laid over the
            // client area. Its background is almost, not fully, transparent so the video area still
            // takes the clicks the player view handles instead of letting them fall through.
            ((Grid)Content).Children.Remove(CtrPlayerView);
            _chrome = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = CtrPlayerView
            };
            // Keys pressed while the controls have focus still reach this window's handler.
            _chrome.PreviewKeyDown += PlayerMpvWindow_PreviewKeyDown;
            // Closing the controls (Alt+F4) closes the player, unless this window closes them.
            _chrome.Closed += (_, _) =>
            {
                // Without this check, closing the controls from CloseChrome would re-enter this
                // window's Close.
                if (!_chromeClosing)
                    Close();
            };
            LocationChanged += (_, _) => PlaceChrome();
            SizeChanged += (_, _) => PlaceChrome();

            // PublisherThread runs the handler on the sender's thread, so branches in
            // OnMessageReceived that touch UI either marshal to the dispatcher or rely on the
            // sender being on it; false keeps only a weak reference to this handler.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.PlayerMpvWindow));

            Activated += (_, _) =>
            {
                DialogOwnerHelper.Remember(this);
                mpvView.RaiseChromeToFront();
            };

            PreviewMouseDown += (_, _) => mpvView.RaiseChromeToFront();

            SourceInitialized += (_, _) =>
            {
                // The window handle first exists here, so the view model and the watchdog both get
                // it at this point.
                _hwnd = new WindowInteropHelper(this).Handle;
                if (DataContext is PlayerMpvWindowViewModel dc)
                    dc.PlayerWindowHandle = _hwnd;
                StartTopmostHangWatchdog();
            };
            Loaded += (_, _) =>
            {
                if (DataContext is PlayerMpvWindowViewModel vm)
                {
                    // The delegates are assigned before EnsureClientFromView so the view model can
                    // already use them while it sets up its client.
                    vm.VideoHwnd = mpvView.Hwnd;
                    // Контракт двойной-буферизации дочернего HWND'а MpvVideoView:
                    vm.CreatePendingVideoHwnd = () => mpvView.CreatePendingHwnd();
                    vm.RaisePendingVideoHwnd = () => mpvView.RaisePendingHwnd();
                    vm.CommitPendingVideoHwnd = () => mpvView.CommitPendingHwnd();
                    vm.DiscardPendingVideoHwnd = () => mpvView.DiscardPendingHwnd();
                    vm.RecycleRetiredVideoHwnd = () => mpvView.RecycleRetiredHwnd();
                    vm.EnsureClientFromView();
                }

                // Owner is set before Show so the controls window opens already owned and stays
                // above this window.
                _chrome.Owner = this;
                PlaceChrome();
                _chrome.Show();
 
                // Deferred to Loaded priority so activation happens after the window and the
                // controls window have finished their first layout.
                Dispatcher.BeginInvoke(new Action(BringToForeground),DispatcherPriority.Loaded);
            };
            Closing += (_, _) =>
            {
                // The client and video view are shut down before the controls window closes and
                // Topmost is cleared, so playback stops before any window goes away; both calls
                // also run in PrepareForReplaceClose when that path came first.
                if (DataContext is PlayerMpvWindowViewModel dc)
                    dc.ShutdownClient();
                try
                {
                    mpvView.Shutdown();
                }
                catch
                {
                }
                CloseChrome();

                ReleaseTopmost();
                StopTopmostHangWatchdog();
            };

            // Stopped again on Closed in case the window closed without its Closing handler
            // reaching the watchdog.
            Closed += (_, _) => StopTopmostHangWatchdog();

            PreviewKeyDown += PlayerMpvWindow_PreviewKeyDown;
        }

        /// <summary>
        /// Handles keys from both this window and the controls window.
        /// </summary>
        private void PlayerMpvWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsEmergencyCloseChord(e))
            {
                ForceClosePlayer();
                e.Handled = true;
                return;
            }

            // Escape only leaves maximized mode, and only when key handling is enabled in
            // settings; in any other state the key passes through unhandled.
            if (e.Key == Key.Escape && App.GlobalVariable.SettingConstant.IsEnableKeys && WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                if (DataContext is PlayerMpvWindowViewModel dc)
                    dc.WindowState = WindowState.Normal;
                // The player view model is told to leave focus mode and take the Normal state, so
                // its view matches the window.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "IsFocusMode", false },{"WindowState",WindowState.Normal} }));
                e.Handled = true;
            }
        }

        private static bool IsEmergencyCloseChord(KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so both
            // fields are checked; Ctrl+Shift+W matches while Ctrl+Alt+Shift+W does not.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return key == Key.W &&
                   Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
                   Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                   !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        }

        /// <summary>
        /// The first call takes the managed path and sets `_forceClose`; any later call, for
        /// example the chord pressed again while closing stalls, clears Topmost and posts a close
        /// straight to the native handle.
        /// </summary>
        private void ForceClosePlayer()
        {
            if (_forceClose)
            {
                User32Class.ClearWindowTopMost(_hwnd);
                User32Class.PostClose(_hwnd);
                return;
            }
            _forceClose = true;

            AppLogger.Info("[PlayerMpvWindow] ForceClosePlayer run", "Player");

            // Runs before Close so playback, the video view and the subscription are gone even if
            // Close fails.
            PrepareForReplaceClose();
            try
            {
                if (DataContext is PlayerMpvWindowViewModel dc)
                    dc.ShutdownClient();
            }
            catch
            {
            }
            try
            {
                // If the managed Close throws, a native close message is posted instead.
                Close();
            }
            catch
            {
                User32Class.PostClose(_hwnd);
            }
        }

        /// <summary>
        /// Public so a caller can tear down playback before this window is replaced. Each step has
        /// its own try so one failure does not skip the later steps, and the order runs playback,
        /// client, video view, subscription, controls window, Topmost.
        /// </summary>
        public void PrepareForReplaceClose()
        {
            try
            {
                if (DataContext is PlayerMpvWindowViewModel dc)
                {
                    dc.AbortPlayback();
                    dc.ShutdownClient();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("[PlayerMpvWindow] PrepareForReplaceClose: " + ex.Message, "Player", ex);
            }
            try
            {
                mpvView.Shutdown();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("[PlayerMpvWindow] PrepareForReplaceClose Shutdown: " + ex.Message, "Player", ex);
            }
            try
            {
                // After unsubscribing, no further messages reach OnMessageReceived during the
                // close.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            }
            catch
            {
            }
            CloseChrome();
            ReleaseTopmost();
        }

        /// <summary>
        /// Closes the control window. It may already be closed or never shown, or this may run off
        /// the UI thread, so a failure is ignored.
        /// </summary>
        private void CloseChrome()
        {
            // The flag is set before Close because the controls window's Closed handler reads it
            // synchronously.
            _chromeClosing = true;
            try
            {
                _chrome.Close();
            }
            catch
            {
            }
        }

        /// <summary>Lays the control window over this window's client area, taken from the video view.</summary>
        private void PlaceChrome()
        {
            if (PresentationSource.FromVisual(mpvView) is not HwndSource source)
                return;
            // PointToScreen gives device pixels; Left and Top are device-independent units.
            var topLeft = source.CompositionTarget.TransformFromDevice.Transform(mpvView.PointToScreen(new Point(0, 0)));
            // Example at 150% scaling: a screen point of (300, 150) device pixels becomes Left 200
            // and Top 100; ActualWidth and ActualHeight are already device-independent.
            _chrome.Left = topLeft.X;
            _chrome.Top = topLeft.Y;
            _chrome.Width = mpvView.ActualWidth;
            _chrome.Height = mpvView.ActualHeight;
        }

        /// <summary>Пока окно живо — снимать Topmost, если UI-поток перестал отвечать.</summary>
        private void StartTopmostHangWatchdog()
        {
            // Any earlier watchdog is cancelled first, so at most one loop runs per window.
            StopTopmostHangWatchdog();
            _topmostWatchdogCts = new CancellationTokenSource();
            var token = _topmostWatchdogCts.Token;
            // The handle is copied into a local so the background loop never reads the field.
            var hwnd = _hwnd;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Checks every 2 seconds and does nothing while the window is not topmost.
                        await Task.Delay(2000, token).ConfigureAwait(false);
                        if (!User32Class.IsWindowTopMost(hwnd))
                            continue;
                        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        try
                        {
                            // An empty dispatcher call that completes only if the UI thread
                            // processes its queue; with no Application or Dispatcher it is never
                            // queued, so the check below counts as hung.
                            Application.Current?.Dispatcher?.BeginInvoke(new Action(() => tcs.TrySetResult(true)));
                        }
                        catch
                        {
                            tcs.TrySetResult(false);
                        }
                        // The UI thread gets 1.5 seconds to answer; a hang is therefore noticed
                        // between 1.5 and 3.5 seconds after it starts, and Topmost is then removed
                        // so other windows can cover the frozen player.
                        var completed = await Task.WhenAny(tcs.Task, Task.Delay(1500, token)).ConfigureAwait(false);
                        var bgActive = completed == tcs.Task && tcs.Task.Status == TaskStatus.RanToCompletion && tcs.Task.Result;
                        if (!bgActive && User32Class.IsWindowTopMost(hwnd))
                            User32Class.ClearWindowTopMost(hwnd);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from either delay ends the loop; any other exception is
                        // ignored and the loop continues.
                        break;
                    }
                    catch
                    {
                    }
                }
            }, token);
        }

        private void StopTopmostHangWatchdog()
        {
            try
            {
                _topmostWatchdogCts?.Cancel();
                _topmostWatchdogCts?.Dispose();
            }
            catch
            {
            }
            // Cleared so a later Start or Stop does not cancel or dispose the same source again.
            _topmostWatchdogCts = null;
        }

        private void ReleaseTopmost()
        {
            try
            {
                Topmost = false;
            }
            catch
            {
            }
            // Before SourceInitialized `_hwnd` is zero, so the handle is read from the window
            // directly; Topmost is also cleared at the native level in case the WPF property did
            // not reach it.
            User32Class.ClearWindowTopMost(_hwnd != IntPtr.Zero ? _hwnd : new WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// Keys are checked in a fixed order: ForceClose, Close, Closing, PlaybackRestarted, Focus
        /// and DragMove each return at once, and from WindowState down an else-if chain applies
        /// just the first matching entry of a message.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic == null)
                return;

            if (dic.ContainsKey("ForceClose"))
            {
                AppLogger.Info("[PlayerMpvWindow] ForceClose received", "Player");
                PrepareForReplaceClose();
                // The window is torn down now, a forced close is queued on the dispatcher, and a
                // native close is posted as well, so the window closes even if the queued call is
                // delayed.
                Application.Current.Dispatcher.BeginInvoke(new Action(ForceClosePlayer));
                User32Class.PostClose(_hwnd);
                return;
            }

            // Same teardown as ForceClose, but only a managed Close is queued, with a native close
            // as fallback if it throws.
            if (dic.ContainsKey("Close"))
            {
                AppLogger.Info("[PlayerMpvWindow] Close received", "Player");
                PrepareForReplaceClose();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Close();
                    }
                    catch
                    {
                        User32Class.PostClose(_hwnd);
                    }
                }));
                return;
            }
            // Detaches without closing: no more messages are handled, Topmost is released and the
            // watchdog stops.
            if (dic.ContainsKey("Closing"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                ReleaseTopmost();
                StopTopmostHangWatchdog();
                return;
            }

            if (dic.ContainsKey("PlaybackRestarted"))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Waits until the dispatcher is idle, and raises the controls only while this
                    // application owns the foreground, so they are not pushed above another
                    // application's windows.
                    if (IsVisible && User32Class.IsForegroundOwnedByCurrentProcess())
                        mpvView.RaiseChromeToFront();
                }), DispatcherPriority.ContextIdle);
                return;
            }

            // Вернуть фокус и поднять окно.
            if (dic.ContainsKey("Focus"))
            {
                BringToForeground();
                return;
            }

            // Перетаскивание окна

            if (dic.ContainsKey("DragMove"))
            {
                // The window is activated first so the drag moves a focused, raised window.
                if (!IsActive)
                    BringToForeground();

                DragMove();
                return;
            }

            // 强制修改窗口状态
            if (dic.GetValueOrDefault("WindowState", null) is WindowState state)
            {
                WindowState = state;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }
            }
            // Обновить Title
            else if (dic.GetValueOrDefault("Title", null) is string titleStr)
            {
                Title = titleStr;
            }
            else if (dic.GetValueOrDefault("Topmost", null) is bool ontop)
            {
                Topmost = ontop;
            }
            // 强制修改窗口跟踪大小
            else if (dic.GetValueOrDefault("TrackWidth", null) is WindowState fullScreenState)
            {
                // Lifts the size limits to the system's largest track size before applying the
                // state, so a maximize can cover more than the primary screen's work area.
                MaxWidth = SystemParameters.MaximumWindowTrackWidth;
                MaxHeight = SystemParameters.MaximumWindowTrackHeight;
                WindowState = fullScreenState;
                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }
            }
            // 强制修改窗口大小
            else if (dic.GetValueOrDefault("PrimaryScreenWidth", null) is WindowState maximizedState)
            {
                // Caps the size at the maximized primary screen size, then applies the state.
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                WindowState = maximizedState;
            }
            else if (dic.ContainsKey("Hardware"))
            {
                //渲染硬件加速
                if (PresentationSource.FromVisual(this) is HwndSource source)
                {
                    if (source.CompositionTarget is HwndTarget target1)
                    {
                        target1.RenderMode = RenderMode.Default;
                    }
                }
            }
            else if (dic.ContainsKey("Software"))
            {
                if (PresentationSource.FromVisual(this) is HwndSource source)
                {
                    if (source.CompositionTarget is HwndTarget target)
                    {
                        target.RenderMode = RenderMode.SoftwareOnly;
                    }
                }
            }
            else if (dic.GetValueOrDefault("WidthHeightRatio", null) is double ratio)
            {
                // Only one side is changed and it only shrinks: for ratio 16/9 and a 1000×700
                // window, 1.78 > 1.43, so Height becomes 562.5; for ratio 4/3 and 1000×500, Width
                // becomes about 666.7.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    //根据宽高比修改高度
                    if (ratio > ActualWidth / ActualHeight)
                    {
                        Height = ActualWidth / ratio;
                    }
                    //根据宽高比修改宽度
                    else
                    {
                        Width = ActualHeight * ratio;
                    }
                });
            }
            else if (dic.ContainsKey("CtrPlayerView"))
            {
                // Replaces the player view with a new PlayerView and view model for the mpv
                // engine, then brings the window forward once it has loaded.
                CtrPlayerView.Content = new PlayerView(_eventAggregator, _dialog)
                {
                    DataContext = new PlayerViewModel(_container, _regionManager, _eventAggregator, _dialog, PlayerEngine.Mpv)
                };
                Dispatcher.BeginInvoke(new Action(BringToForeground), DispatcherPriority.Loaded);
            }
            else if (dic.ContainsKey("TimeSpan"))
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The cursor is hidden when HideCursor is absent or true, the window is
                    // maximized, and this window or the controls window is active.
                    if ((dic.GetValueOrDefault("HideCursor", null) is not bool hide || hide) && WindowState == WindowState.Maximized && (IsActive || _chrome.IsActive))
                    {
                        Mouse.OverrideCursor = Cursors.None;
                    }
                    else
                    {
                        // The override is reset only when this code set it to None, so other
                        // cursor overrides are left in place.
                        if (Mouse.OverrideCursor == Cursors.None)
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                }, DispatcherPriority.Background);
            }
            else if (dic.GetValueOrDefault("HasTip", null) is TipType type)
            {
                // The tip is forwarded to the player view model only while this window or its
                // controls window is active; otherwise it is dropped.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    //如果当前窗口是活动窗口,则发送通知(不是活动窗口,跳过)
                    if (IsActive || _chrome.IsActive)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                        {
                            { "HasTip", type }
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Поднимает окно плеера наверх и отдаёт ему фокус.
        /// </summary>
        private void BringToForeground()
        {
            try
            {
                // A hidden window is shown first, because activating a hidden window has no
                // effect.
                if (!IsVisible)
                    Show();

                // Open popup of the player — stealing focus/bringing window to the front destroys the popup (Esc, menu).
                // Only activate the window if nothing has open popups.
                if (!PlayerView.ContentHasOpenPopup(CtrPlayerView.Content))
                {
                    // Activate alone may not win the foreground, so the native handle is created
                    // if needed and SetForegroundWindow is called too.
                    Activate();
                    var h = new WindowInteropHelper(this).EnsureHandle();
                    if (h != IntPtr.Zero)
                        User32Class.SetForegroundWindow(h);
                    Focus();
                }
                // The controls window is raised even when activation was skipped for an open
                // popup, so the controls stay above the video.
                mpvView.RaiseChromeToFront();
            }
            catch
            {
            }
        }
    }
}
