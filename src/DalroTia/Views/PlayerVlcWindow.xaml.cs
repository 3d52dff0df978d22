/*
 * Hosts VLC video playback in a WPF window and acts on commands that arrive over the Prism
 * MessageSentEvent, filtered to this window's key. Once the native handle exists, the window hands
 * its HWND and a set of hot-swap callbacks to its view model. Those callbacks move
 * WindowsFormsHost surfaces through three slots inside videoHost: a pending host is staged
 * off-screen, raised or committed to live, and the previous live host is kept as retired until it
 * is recycled. A thread-pool watchdog clears the topmost attribute while the UI thread is hung.
 * The normal, forced and replace close paths all share PrepareForReplaceClose for teardown, and
 * the Closing handler releases topmost.
 */
using LibVLCSharp.WPF;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using DalroTia.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalroTia.Views;
/// <summary>
/// PlayerVlcWindow.xaml 的交互逻辑
/// </summary>
public partial class PlayerVlcWindow : Window
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    /// <summary>
    /// Zero until SourceInitialized runs, so code that needs a handle before then falls back to
    /// asking WindowInteropHelper directly.
    /// </summary>
    private nint _hwnd = nint.Zero;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Null whenever the watchdog is stopped; StopTopmostHangWatchdog sets it back to null, so
    /// starting and stopping can each be repeated.
    /// </summary>
    private CancellationTokenSource _topmostWatchdogCts;
    // True once a forced teardown has begun; makes the second emergency-close
    // chord clear topmost and post WM_CLOSE directly instead of re-entering Close().
    private bool _forceClose;
    // Host for a staged (prepared but not yet revealed) overlay during a
    // swap, the live host, plus the retiring previous host awaiting teardown.
    private System.Windows.Forms.Integration.WindowsFormsHost _pendingHost;
    private System.Windows.Forms.Panel _pendingPanel;
    private System.Windows.Forms.Integration.WindowsFormsHost _liveHost;
    private System.Windows.Forms.Integration.WindowsFormsHost _retiredHost;
    /// <summary>
    /// True while the pending host sits off-screen; VideoHost_LayoutUpdated checks it to re-park
    /// the host after every layout pass.
    /// </summary>
    private bool _pendingParked;
    public PlayerVlcWindow(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        InitializeComponent();

        if(App.GlobalVariable.SettingConstant.IsSolveBlackScreen)
        {
            //https://github.com/dotnet/wpf/issues/4711#event-5692887450
            AllowsTransparency = false;
        }

        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // The filter lets only messages keyed to PrismManager.PlayerVlcWindow through.
        // PublisherThread runs OnMessageReceived on whatever thread published the message, which
        // is why several branches there marshal their work to the dispatcher.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message =>
        {
            return message.Key.Equals(PrismManager.PlayerVlcWindow);
        });

        // Remember this window as the dialog owner whenever it becomes active.
        Activated += (_, _) => DialogOwnerHelper.Remember(this);

        // The HWND only exists from SourceInitialized onward. If DataContext is not a
        // PlayerVlcWindowViewModel at that moment, the handle and hot-swap callbacks are never
        // wired and the view model cannot drive any swap.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            // 把 HWND 和热切换回调暴露给 ViewModel。
            if (DataContext is PlayerVlcWindowViewModel vm)
            {
                vm.PlayerWindowHandle = _hwnd;
                vm.CreatePendingHotSwapHwnd = CreatePendingHotSwapHwnd;
                vm.RaisePendingHotSwapHwnd = RaisePendingHotSwapHwnd;
                vm.DetachForegroundVideoView = DetachForegroundVideoView;
                vm.CommitPendingHotSwapHwnd = CommitPendingHotSwapHwnd;
                vm.DiscardPendingHotSwapHwnd = DiscardPendingHotSwapHwnd;
                vm.RecycleRetiredHotSwapHwnd = RecycleRetiredHotSwapHwnd;
            }

            // 启动 Topmost 看门狗。
            StartTopmostHangWatchdog();
        };

        Closing += PlayerVlcWindow_Closing;
        Closed += (_, _) =>
        {
            StopTopmostHangWatchdog();
        };

        // Preview（隧道）路由：子控件可能吞掉 KeyDown 的冒泡阶段，
        // 而 PreviewKeyDown 让窗口在任何子级处理之前先看到按下的键。
        PreviewKeyDown += PlayerVlcWindow_PreviewKeyDown;
    }

    /// <summary>
    /// 播放器窗口关闭时释放 Topmost 并停止看门狗。
    /// </summary>
    private void PlayerVlcWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Every close path passes through here, so the topmost attribute
        // is released on each of them.
        ReleaseTopmost();
        // Closed calls this again; calling it twice is harmless because the source is nulled after
        // the first stop.
        StopTopmostHangWatchdog();
    }

    /// <summary>
    /// Preview-tunnel 键盘处理器。
    /// The emergency close path rides the root window's tunnel stage so that
    /// child controls cannot swallow it.
    /// </summary>
    private void PlayerVlcWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Checked before anything else, so the chord works in any window state and whatever the
        // settings are.
        if (IsEmergencyCloseChord(e))
        {
            ForceClosePlayer();
            e.Handled = true;
            return;
        }

        //ESC 退出专注模式
        if (e.Key == Key.Escape && App.GlobalVariable.SettingConstant.IsEnableKeys
            && WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;

            //同步窗口的状态
            if (DataContext is PlayerVlcWindowViewModel vm)
            {
                vm.WindowState = WindowState.Normal;
            }

            // 通知播放器 ViewModel 退出专注模式。
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.PlayerViewModel,
                    new Dictionary<string, object>
                    {
                        { "IsFocusMode", false },
                        { "WindowState", WindowState.Normal }
                    }));

            e.Handled = true;
        }

    }

    private static bool IsEmergencyCloseChord(KeyEventArgs e)
    {
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so the real
        // key is read from there in that case.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Ctrl+Shift+W, without Alt.
        return key == Key.W
               && modifiers.HasFlag(ModifierKeys.Control)
               && modifiers.HasFlag(ModifierKeys.Shift)
               && !modifiers.HasFlag(ModifierKeys.Alt);
    }

    /// <summary>
    /// 用户触发的应急关闭路径（Ctrl+Shift+W）。第一次按下时释放播放资源并直接调用 Close()；
    /// 如果窗口仍未关闭，第二次按下会清除 Topmost 并直接投递 WM_CLOSE。
    /// </summary>
    private void ForceClosePlayer()
    {
        // A second chord after a first forced close that did not finish goes straight to the
        // native calls, with no further managed teardown.
        if (_forceClose)
        {
            // Already tearing down: Close() didn't finish, so clear topmost
            // and post WM_CLOSE directly.
            User32Class.ClearWindowTopMost(_hwnd);
            User32Class.PostClose(_hwnd);
            return;
        }

        // Set before teardown so that a chord pressed while Close() is still running takes the
        // native branch above.
        _forceClose = true;
        PrepareForReplaceClose();

        try
        {
            // Close() raises Closing, which releases topmost and stops the watchdog again.
            Close();
        }
        catch
        {
            // Close() failed: fall back to posting WM_CLOSE.
            User32Class.PostClose(_hwnd);
        }
    }

    /// <summary>
    /// Tears the player down (stops playback, disposes the hot-swap hosts,
    /// removes the player control, unsubscribes and clears topmost)
    /// WITHOUT closing the window here.
    /// </summary>
    public void PrepareForReplaceClose()
    {
        // Each step is guarded on its own, so a failure in one step still lets the following steps
        // run.
        try
        {
            if (DataContext is PlayerVlcWindowViewModel vm)
            {
                // 停止播放。
                vm.AbortPlayback();
            }
        }
        catch (Exception ex) { AppLogger.Warning("[PlayerVlcWindow] PrepareForReplaceClose AbortPlayback: " + ex.Message, "Player", ex); }
        // The pending, retired and live hosts are disposed in that order; each one is removed from
        // videoHost and its slot is set to null.
        DiscardPendingHotSwapHwnd();
        RecycleRetiredHotSwapHwnd();
        DiscardLiveHotSwapHost();
        // Clearing the content drops the PlayerView instance that the "CtrPlayerView" message
        // created.
        try { CtrPlayerView.Content = null; } catch { }
        try
        {
            // After this, no more commands reach the window, including a later "Close" or
            // "ForceClose".
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        }
        catch { }
        ReleaseTopmost();
    }

    /// <summary>
    /// 幂等地取消 <c>Topmost</c> 并释放窗口的 topmost 属性(见
    /// <see cref="User32Class.ClearWindowTopMost"/>)，供所有关闭路径共用。
    /// </summary>
    private void ReleaseTopmost()
    {
        try { Topmost = false; }
        catch { }
        // Before SourceInitialized, _hwnd is still zero, so the current handle is looked up
        // instead.
        User32Class.ClearWindowTopMost(_hwnd != nint.Zero
            ? _hwnd
            : new WindowInteropHelper(this).Handle);
    }

    /// <summary>
    /// Topmost 看门狗：每 2 秒检查一次窗口是否仍为 topmost；若是，则探测 UI 调度程序，
    /// 如果它在 1.5 秒内没有响应（界面卡死），就清除窗口的 topmost 属性，
    /// 避免卡死的窗口一直压在其他窗口之上。运行在线程池上。
    /// </summary>
    private void StartTopmostHangWatchdog()
    {
        // Stopping any earlier instance first means at most one watchdog loop belongs to this
        // window.
        StopTopmostHangWatchdog();
        _topmostWatchdogCts = new CancellationTokenSource();
        CancellationToken token = _topmostWatchdogCts.Token;
        // The handle is captured once; the loop never reads _hwnd again.
        nint hwnd = _hwnd;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation makes this throw OperationCanceledException, which the catch
                    // below turns into a loop exit.
                    await Task.Delay(2000, token).ConfigureAwait(false);
                    if (User32Class.IsWindowTopMost(hwnd))
                    {
                        var tcs = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        try
                        {
                            // The probe is queued at normal priority and completes only when the
                            // UI thread actually runs it. If Application.Current or its Dispatcher
                            // is null, nothing is queued and the probe counts as a hang once the
                            // timeout expires.
                            Application.Current?.Dispatcher?.BeginInvoke(
                                new Action(() => tcs.TrySetResult(true)));
                        }
                        catch
                        {
                            tcs.TrySetResult(false);
                        }

                        // For example, the window is topmost at the 2 s check, the UI thread is
                        // blocked, and the probe is still pending at 3.5 s. The delay wins the
                        // race, topmost is cleared, and the next check comes about 2 s later.
                        Task race = await Task.WhenAny(tcs.Task,
                            Task.Delay(1500, token)).ConfigureAwait(false);
                        // Any result other than the probe finishing first and returning true
                        // counts as a hang, including a timeout task that ended because of
                        // cancellation.
                        if (!(race == tcs.Task
                              && tcs.Task.Status == TaskStatus.RanToCompletion
                              && tcs.Task.Result))
                        {
                            // Checked again because the window may have dropped topmost during the
                            // 1.5 s wait.
                            if (User32Class.IsWindowTopMost(hwnd))
                            {
                                User32Class.ClearWindowTopMost(hwnd);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { /* 停止时预期内路径 */ break; }
                catch { }
            }
        }, token);
    }

    private void StopTopmostHangWatchdog()
    {
        try
        {
            // Cancel ends both pending delays, and the loop exits through the
            // OperationCanceledException branch.
            _topmostWatchdogCts?.Cancel();
            _topmostWatchdogCts?.Dispose();
        }
        catch { }
        _topmostWatchdogCts = null;
    }

    private nint CreatePendingHotSwapHwnd()
    {
        // A new staging request replaces any host that is already staged, so at most one pending
        // host exists.
        DiscardPendingHotSwapHwnd();
        _pendingPanel = new System.Windows.Forms.Panel
        {
            BackColor = System.Drawing.Color.Black,
            Dock = System.Windows.Forms.DockStyle.Fill
        };
        _pendingHost = new WindowsFormsHost
        {
            Child = _pendingPanel,
            Background = System.Windows.Media.Brushes.Black,
            IsHitTestVisible = false
        };
        // The Z-order is pending 0, videoView 1 and live 2, so the current live surface stays in
        // front while the new one is prepared behind it.
        Panel.SetZIndex(_pendingHost, 0);
        if (_liveHost is not null)
        {
            Panel.SetZIndex(_liveHost, 2);
            Panel.SetZIndex(videoView, 1);
        }
        else
        {
            Panel.SetZIndex(videoView, 1);
        }

        videoHost.ClipToBounds = false;
        // Inserted at index 0 so that it comes before the existing children in videoHost.
        videoHost.Children.Insert(0, _pendingHost);
        ParkPendingOffScreen();
        videoHost.UpdateLayout();
        // Reading Handle makes WinForms create the panel's native window now, so the handle
        // returned below is a real HWND.
        _ = _pendingPanel.Handle;
        MakeVideoHostClickThrough(_pendingHost);
        // Removing the handler before adding it keeps it to a single subscription when staging
        // happens repeatedly.
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        videoHost.LayoutUpdated += VideoHost_LayoutUpdated;
        return _pendingPanel.Handle;
    }

    private void VideoHost_LayoutUpdated(object sender, EventArgs e)
    {
        if (_pendingParked)
        {
            ParkPendingOffScreen();
        }
    }

    /// <summary>
    /// Keeps the staged host at the video area's size but far off to the left,
    /// so its native surface exists without being visible.
    /// </summary>
    private void ParkPendingOffScreen()
    {
        if (_pendingHost is null)
        {
            return;
        }

        // A size of at least 64 × 64 keeps the surface valid before layout has run; when
        // ActualWidth is still 0, the width becomes 64.
        double width = Math.Max(videoHost.ActualWidth, 64d);
        double height = Math.Max(videoHost.ActualHeight, 64d);
        // When the host is already parked at the current size, it returns without reassigning
        // anything, so the LayoutUpdated calls do no work once things have settled.
        if (_pendingParked
            && Math.Abs(_pendingHost.Width - width) < 0.5
            && Math.Abs(_pendingHost.Height - height) < 0.5
            && _pendingHost.Margin.Left <= -30000d)
        {
            return;
        }

        _pendingParked = true;
        _pendingHost.HorizontalAlignment = HorizontalAlignment.Left;
        _pendingHost.VerticalAlignment = VerticalAlignment.Top;
        _pendingHost.Width = width;
        _pendingHost.Height = height;
        // For a 1280 × 720 video area, the host is 1280 × 720 at x = −32000, so it is the right
        // size but out of view. The −30000 check above accepts this position.
        _pendingHost.Margin = new Thickness(-32000d, 0d, 0d, 0d);
        Panel.SetZIndex(_pendingHost, 0);
    }

    private void UnparkPendingToFill()
    {
        if (_pendingHost is null)
        {
            return;
        }

        // Parking stops here and the handler is removed, so the next layout pass does not push the
        // host back off-screen.
        _pendingParked = false;
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        _pendingHost.Margin = new Thickness(0d);
        // NaN restores automatic sizing, and together with Stretch this makes the host fill
        // videoHost.
        _pendingHost.Width = double.NaN;
        _pendingHost.Height = double.NaN;
        _pendingHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _pendingHost.VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>
    /// Raising only swaps Z-order (pending 2, videoView 1, live 0). The host stays in the pending
    /// slot until CommitPendingHotSwapHwnd or DiscardPendingHotSwapHwnd.
    /// </summary>
    private void RaisePendingHotSwapHwnd()
    {
        if (_pendingHost is null)
        {
            return;
        }

        UnparkPendingToFill();
        Panel.SetZIndex(_pendingHost, 2);
        Panel.SetZIndex(videoView, 1);
        if (_liveHost is not null)
        {
            Panel.SetZIndex(_liveHost, 0);
        }

        MakeVideoHostClickThrough(_pendingHost);
        BringChromeToFront();
    }

    private void DetachForegroundVideoView()
    {
        try
        {
            // Break the MediaPlayer binding before explicitly detaching the
            // player, then keep the video view visible.
            BindingOperations.ClearBinding(videoView, VideoView.MediaPlayerProperty);
        }
        catch { }

        try { videoView.MediaPlayer = null; }
        catch { }

        try { videoView.Visibility = Visibility.Visible; }
        catch { }

        BringChromeToFront();
    }

    private void CommitPendingHotSwapHwnd()
    {
        if (_pendingHost is null)
        {
            return;
        }

        UnparkPendingToFill();
        // The old live host is not disposed here. It stays in videoHost in the retired slot until
        // RecycleRetiredHotSwapHwnd disposes it.
        if (_liveHost is not null && !ReferenceEquals(_liveHost, _pendingHost))
        {
            _retiredHost = _liveHost;
        }

        // The pending host becomes the live host and the pending fields are cleared, so a later
        // discard does not touch the committed host.
        _liveHost = _pendingHost;
        _pendingHost = null;
        _pendingPanel = null;
        Panel.SetZIndex(_liveHost, 2);
        Panel.SetZIndex(videoView, 1);
        MakeVideoHostClickThrough(_liveHost);
        BringChromeToFront();
    }

    private void DiscardPendingHotSwapHwnd()
    {
        _pendingParked = false;
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        DisposeHotSwapHost(ref _pendingHost);
        _pendingPanel = null;
    }

    private void RecycleRetiredHotSwapHwnd()
    {
        DisposeHotSwapHost(ref _retiredHost);
    }

    private void DiscardLiveHotSwapHost()
    {
        DisposeHotSwapHost(ref _liveHost);
    }

    private void DisposeHotSwapHost(ref WindowsFormsHost host)
    {
        if (host is null)
        {
            return;
        }

        WindowsFormsHost retiredHost = host;
        // The slot is cleared before removal and disposal, so it reads as empty even if either of
        // those calls throws.
        host = null;

        try { videoHost.Children.Remove(retiredHost); }
        catch { }

        try { retiredHost.Dispose(); }
        catch { }

        // The surface order changed, so the controls window is placed above the remaining video
        // host.
        BringChromeToFront();
    }

    private static void MakeVideoHostClickThrough(WindowsFormsHost host)
    {
        if (host is null)
        {
            return;
        }

        try
        {
            // The host and its WinForms child each have their own HWND, and each one is made
            // click-through separately. A handle that has not been created yet is skipped.
            if (host.Handle != nint.Zero)
            {
                User32Class.MakeWindowClickThrough(host.Handle);
            }
        }
        catch { }

        try
        {
            System.Windows.Forms.Control child = host.Child;
            if (child is not null && child.IsHandleCreated)
            {
                User32Class.MakeWindowClickThrough(child.Handle);
            }
        }
        catch { }
    }

    /// <summary>
    /// Places the window hosting the player controls above the current video host.
    /// </summary>
    private void BringChromeToFront()
    {
        try
        {
            Window chromeWindow = Window.GetWindow(CtrPlayerView);
            // Nothing is done when the controls are not in a window, or are in this window itself.
            if (chromeWindow is null || ReferenceEquals(chromeWindow, this))
            {
                return;
            }

            nint chromeHwnd = new WindowInteropHelper(chromeWindow).Handle;
            nint videoHwnd = nint.Zero;
            // The pending host wins over the live host because it is the surface most recently
            // staged or raised.
            if (_pendingHost is not null)
            {
                videoHwnd = _pendingHost.Handle;
            }
            else if (_liveHost is not null)
            {
                videoHwnd = _liveHost.Handle;
            }

            if (chromeHwnd != nint.Zero && videoHwnd != nint.Zero)
            {
                User32Class.PlaceWindowAbove(chromeHwnd, videoHwnd);
            }
        }
        catch { }
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        // The branches form an else-if chain, so only the first key that matches is handled, even
        // when a message carries several keys.
        var dic = message.Value;
        if (dic != null)
        {
            //强制关闭(应急通道:绕过被挡的正常关闭)
            if (dic.ContainsKey("ForceClose"))
            {
                // Tear down first, then force-close on the dispatcher and
                // post WM_CLOSE.
                PrepareForReplaceClose();
                // Teardown happens right away, ForceClosePlayer is queued on the dispatcher, and
                // WM_CLOSE is posted right away without waiting for it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ForceClosePlayer()));
                User32Class.PostClose(_hwnd);
            }
            //正常关闭：先释放播放资源，再在调度程序上 Close
            else if (dic.ContainsKey("Close"))
            {
                // Playback and the hosts are released at once; only Close() is deferred to the
                // dispatcher queue.
                PrepareForReplaceClose();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Close();
                    }
                    catch
                    {
                        // Close() failed: fall back to posting WM_CLOSE.
                        User32Class.PostClose(_hwnd);
                    }
                }));

            }
            else if (dic.ContainsKey("Closing"))
            {
                //不接收url改变的通知
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);

                // 窗口关闭时清除 Topmost。
                ReleaseTopmost();

                // This releases topmost and stops the watchdog without closing the window; the
                // other close messages can no longer arrive afterwards.
                StopTopmostHangWatchdog();
            }
            else if (dic.ContainsKey("Focus"))
            {
                //修复重去打开播放器窗口后Vlc不能正常操作
                Activate();

                //修复播放器窗口栈顶
                var hwnd = new WindowInteropHelper(this).Handle;
                // Only a created handle is passed to SetForegroundWindow.
                if (hwnd != IntPtr.Zero)
                {
                    User32Class.SetForegroundWindow(hwnd);
                }

                Focus();
            }
            else if (dic.ContainsKey("DragMove"))
            {
                //拖动窗口
                DragMove();
            }
            else if (dic.GetValueOrDefault("WindowState") is WindowState winState)
            {
                //修改窗口状态
                WindowState = winState;

                if (WindowState == WindowState.Maximized)
                {
                    // Only maximizing activates and focuses the window; other states only change
                    // WindowState.
                    Activate();//托盘激活Vlc播放的影视不会置前、也不能退出专注模式
                    Focus();
                }
            }
            //修改窗口标题
            else if (dic.GetValueOrDefault("Title") is string title)
            {
                Title = title;
            }
            //设置窗口置顶
            else if (dic.GetValueOrDefault("Topmost") is bool isTopmost)
            {
                Topmost = isTopmost;
            }
            //设置最大化尺寸
            else if (dic.GetValueOrDefault("TrackWidth") is WindowState fullScreenState)
            {
                // Raises the size limits to the system's maximum tracking size before the state is
                // applied.
                MaxWidth = SystemParameters.MaximumWindowTrackWidth;
                MaxHeight = SystemParameters.MaximumWindowTrackHeight;
                WindowState = fullScreenState;

                if (WindowState == WindowState.Maximized)
                {
                    Activate();
                    Focus();
                }
            }
            else if (dic.GetValueOrDefault("PrimaryScreenWidth") is WindowState maximizedState)
            {
                // Limits the size to the maximized primary-screen size instead.
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                WindowState = maximizedState;
            }
            //使用硬件加速渲染
            else if (dic.ContainsKey("Hardware"))
            {
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                if (hwndSource is not null)
                {
                    HwndTarget hwndTarget = hwndSource.CompositionTarget;
                    if (hwndTarget is not null)
                    {
                        hwndTarget.RenderMode = RenderMode.Default;
                    }
                }
            }
            //使用软件渲染
            else if (dic.ContainsKey("Software"))
            {
                var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                if (hwndSource is not null)
                {
                    HwndTarget hwndTarget = hwndSource.CompositionTarget;
                    if (hwndTarget is not null)
                    {
                        hwndTarget.RenderMode = RenderMode.SoftwareOnly;
                    }
                }
            }
            //动态改变Vlc的渲染区域
            else if (dic.GetValueOrDefault("WidthHeightRatio") is double ratio)
            {
                // The current ratio comes from the window's actual size. For example, with ratio
                // 2.0 and a 1000 × 800 window, 2.0 > 1.25, so Height becomes 500. With ratio 1.0,
                // Width becomes 800 instead.
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (ratio > ActualWidth / ActualHeight)
                    {
                        Height = ActualWidth / ratio;
                    }
                    else
                    {
                        Width = ActualHeight * ratio;
                    }
                }, DispatcherPriority.Normal);
            }
            //加载播放器控件
            else if (dic.ContainsKey("CtrPlayerView"))
            {
                // Every such message builds a fresh PlayerView with its own PlayerViewModel on the
                // Vlc engine, replacing any previous content.
                CtrPlayerView.Content = new DalroTia.Resources.UserControls.VlcPlayer.Views.PlayerView(_eventAggregator, _dialog)
                {
                    DataContext =
                    new DalroTia.Resources.UserControls.VlcPlayer.ViewModels.PlayerViewModel(
                        _container,
                        _regionManager,
                        _eventAggregator,
                        _dialog,
                        PlayerEngine.Vlc
                        )
                };
            }
            //自动隐藏鼠标光标
            else if (dic.ContainsKey("TimeSpan"))
            {
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A missing HideCursor counts as true. The cursor is hidden only while the
                    // window is maximized and active.
                    if (((dic.GetValueOrDefault("HideCursor") as bool?) ?? true)
                        && WindowState == WindowState.Maximized
                        && IsActive)
                    {
                        Mouse.OverrideCursor = Cursors.None;
                    }
                    else if (Mouse.OverrideCursor == Cursors.None)
                    {
                        // The cursor is restored only if it is currently None, so a different
                        // override set elsewhere stays in place.
                        Mouse.OverrideCursor = null;
                    }
                }, DispatcherPriority.Background);
            }
            //播放器切换菜单显示方式
            else if (dic.GetValueOrDefault("HasTip") is TipType tipType)
            {
                // Forward to the player view model asynchronously, only while
                // this window is active.
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Checked when the queued action runs, not when the message arrives, so the
                    // state of the window at that later moment decides.
                    if (!IsActive) return;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(
                            PrismManager.PlayerViewModel,
                            new Dictionary<string, object>
                            {
                                { "HasTip", tipType }
                            }));
                }, DispatcherPriority.Normal);
            }
        }
    }
}
