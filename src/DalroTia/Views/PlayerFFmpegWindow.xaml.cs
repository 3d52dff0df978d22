/*
 * Hosts FFmpeg video playback in a FlyleafHost and carries out window commands sent through the
 * Prism event aggregator under this window's key. Once the native handle exists, the window passes
 * the handle and its hot-swap callbacks to the view model and starts a background watchdog that
 * drops topmost if the UI thread stops answering. For replay codec switching, a new player opens
 * in a hidden candidate host parked off-screen; committing moves that player into the main
 * flyleafHost and retires the candidate for later disposal. Closing can start from a "Close" or
 * "ForceClose" message, from the Ctrl+Shift+W chord, or from a "Closing" message that runs an
 * asynchronous cleanup. The Closing handler reads the same cleanup flags, so a close that arrives
 * during cleanup is held back until the cleanup finishes or runs past a timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using DalroTia.ViewModels;

using System.Threading;
using FlyleafLib.Controls.WPF;

namespace DalroTia.Views;

/// <summary>
/// PlayerFFmpegWindow.xaml 的交互逻辑
/// </summary>
public partial class PlayerFFmpegWindow : Window
{
    /// <summary>
    /// These injected Prism services are kept so that later messages can publish events and build a
    /// new PlayerView with its PlayerViewModel.
    /// </summary>
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;

    // Re-entrancy guard for the cleanup started by the "Closing" message.
    private bool _isCleaningUp = false;
    /// <summary>
    /// Set when the "Closing" message starts cleanup. The Closing handler measures elapsed time
    /// from this value. For example, a close 4 seconds after cleanup began exceeds the 3-second
    /// CleanupCancelTimeout and goes through instead of being cancelled.
    /// </summary>
    private DateTime? _cleaningUpSinceUtc = null;
    private static readonly TimeSpan CleanupCancelTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Only ForceClosePlayer sets this. When it is true, the Closing handler skips the cleanup
    /// guard and the player disposal.
    /// </summary>
    private bool _forceClose = false;

    // Background topmost-hang watchdog; cancelled when the window closes.
    private System.Threading.CancellationTokenSource _topmostWatchdogCts;

    // Replay codec-candidate switching uses separate FlyleafHost instances inside this same window.
    private FlyleafLib.Controls.WPF.FlyleafHost _pendingHost;
    /// <summary>
    /// When non-null, CurrentVideoHost uses this host instead of flyleafHost.
    /// CommitPendingHotSwapHost clears it and DiscardLiveHotSwapHost disposes it.
    /// </summary>
    private FlyleafLib.Controls.WPF.FlyleafHost _liveHost;
    /// <summary>
    /// Holds a committed candidate host whose player now plays in flyleafHost. The host is kept
    /// until RecycleRetiredHotSwapHost or DiscardLiveHotSwapHost disposes it.
    /// </summary>
    private FlyleafLib.Controls.WPF.FlyleafHost _retiredHost;
    private bool _chromeOnPending = false;
    /// <summary>
    /// True while a candidate host sits parked off-screen. Commit and discard both reset it.
    /// </summary>
    private bool _pendingParked = false;
    /// <summary>
    /// Zero until SourceInitialized runs, which is why ReleaseTopmost falls back to asking
    /// WindowInteropHelper for the handle.
    /// </summary>
    private nint _hwnd = IntPtr.Zero;
    #region PlayerFFmpegWindow
    public PlayerFFmpegWindow(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        InitializeComponent();
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        _dialog = dialog;

        // The filter passes only messages keyed to this window. PublisherThread runs the handler
        // on whatever thread published, which is why several branches marshal work through the
        // dispatcher. The false argument gives a weak subscription, and PrepareForReplaceClose and
        // the "Closing" branch also unsubscribe explicitly.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.PlayerFFmpegWindow));
        Activated += (_, _) => DialogOwnerHelper.Remember(this);

        // The native handle exists only from SourceInitialized onward, so all setup that needs the
        // handle is deferred to this point.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The callbacks are wired only if the DataContext is already a
            // PlayerFFmpegWindowViewModel at this moment. The view model invokes them to drive the
            // hot-swap sequence: attach, commit, discard and recycle.
            if (DataContext is PlayerFFmpegWindowViewModel viewModel)
            {
                viewModel.PlayerWindowHandle = _hwnd;
                viewModel.AttachPendingHotSwapHost = AttachPendingHotSwapHost;
                viewModel.RaisePendingHotSwapHost = RaisePendingHotSwapHost;
                viewModel.DetachForegroundFlyleafHost = DetachForegroundFlyleafHost;
                viewModel.CommitPendingHotSwapHost = CommitPendingHotSwapHost;
                viewModel.DiscardPendingHotSwapHost = DiscardPendingHotSwapHost;
                viewModel.RecycleRetiredHotSwapHost = RecycleRetiredHotSwapHost;
            }

            // The watchdog copies _hwnd when it starts, so it has to start after the handle is
            // stored.
            StartTopmostHangWatchdog();
        };

        PreviewKeyDown += PlayerFFmpegWindow_PreviewKeyDown;
        Closing += PlayerFFmpegWindow_Closing;
        // A final stop for the watchdog, covering close paths that did not stop it in Closing.
        Closed += (_, _) => StopTopmostHangWatchdog();
    }
    #endregion

    /// <summary>
    /// Order matters here. Topmost is cleared first on every path. A forced close then returns at
    /// once. A close that arrives during the "Closing" cleanup is cancelled unless the cleanup has
    /// overrun. Otherwise the main host's player is disposed here.
    /// </summary>
    private void PlayerFFmpegWindow_Closing(object sender, CancelEventArgs e)
    {
        // Clear topmost before WPF takes over the window teardown.
        ReleaseTopmost();

        if (_forceClose)
        {
            StopTopmostHangWatchdog();
            return;
        }

        // While the cleanup is running, cancel the close unless the cleanup has taken too long.
        if (_isCleaningUp)
        {
            // A missing start time cannot trigger the timeout, so in that case the close is always
            // cancelled while the flag is set.
            if (_cleaningUpSinceUtc.HasValue && DateTime.UtcNow - _cleaningUpSinceUtc.Value > CleanupCancelTimeout)
            {
                StopTopmostHangWatchdog();
                return;
            }
            e.Cancel = true;
            return;
        }

        try
        {
            // Player_Disposed is called only when a player is attached. Its exceptions are logged
            // and swallowed so that the window still closes.
            if (flyleafHost?.Player != null)
                flyleafHost.Player_Disposed();
        }
        catch (Exception ex)
        {
            // 释放过程中的异常不应该阻止窗口关闭
            System.Diagnostics.Debug.WriteLine($"Exception while disposing MediaPlayer on closing: {ex.Message}");
        }

        StopTopmostHangWatchdog();
    }

    #region PlayerFFmpegWindow_PreviewKeyDown
    /// <summary>
    /// PreviewKeyDown tunnels, so the window sees keys before child controls do, and the chord
    /// works even while focus is inside the player view.
    /// </summary>
    private void PlayerFFmpegWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Emergency close chord: Ctrl+Shift+W always closes the player window.
        if (IsEmergencyCloseChord(e))
        {
            ForceClosePlayer();
            e.Handled = true;
            return;
        }

        // Escape steps down one level at a time and acts only when key handling is enabled in
        // settings. Fullscreen goes to windowed first; otherwise a maximized window goes to
        // normal. If neither applies, the key stays unhandled and continues to other handlers.
        if (e.Key == Key.Escape)
        {
            if (App.GlobalVariable.SettingConstant.IsEnableKeys)
            {
                if (DataContext is PlayerFFmpegWindowViewModel model)
                {
                    if (model.IsFullScreen)
                    {
                        model.IsFullScreen = false;
                        e.Handled = true;
                    }
                    else if (WindowState == WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                        model.WindowState = WindowState.Normal;

                        // Tells PlayerViewModel to leave focus mode and to record the normal
                        // window state, so its view matches the window.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                            {
                                { "IsFocusMode", false },
                                { "WindowState", WindowState.Normal },
                            }));
                        e.Handled = true;
                    }
                }
            }
        }
    }

    private static bool IsEmergencyCloseChord(KeyEventArgs e)
    {
        // When WPF reports Key.System, the real key is in SystemKey, so both forms are normalised
        // before the comparison with W.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ctrl and Shift must be held and Alt must not be. For example, Ctrl+Shift+W matches,
        // while Ctrl+Alt+Shift+W and Ctrl+W do not.
        var hasCtrlShiftW =
            key == Key.W &&
            (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift &&
            (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.None;

        return hasCtrlShiftW;
    }

    /// <summary>
    /// Closes the player immediately: aborts playback, releases the hosts and skips the cleanup guard in Closing.
    /// Falls back to posting a close message to the window handle if Close() fails.
    /// </summary>
    private void ForceClosePlayer()
    {
        // Set before Close so that the Closing handler returns at once instead of cancelling the
        // close or disposing the player a second time.
        _forceClose = true;
        PrepareForReplaceClose();
        try
        {
            // Leaves fullscreen before closing. A failure here is swallowed so that it cannot stop
            // the close.
            if (CurrentVideoHost.IsFullScreen) SetLiveFullScreen(false);
        }
        catch { /* 确保关闭不会因为退出全屏失败而被阻止 */ }

        try
        {
            Close();
        }
        catch
        {
            // If Close throws, a close request is posted to the stored window handle instead.
            User32Class.PostClose(_hwnd);
        }
    }

    /// <summary>
    /// Also public for callers that replace this window. It aborts playback, restores the chrome
    /// flag, disposes the candidate, retired and live hosts, drops the player view, unsubscribes
    /// from messages and clears topmost. Most steps catch their own exceptions, so a failure in one
    /// does not skip the steps after it.
    /// </summary>
    public void PrepareForReplaceClose()
    {
        try { (DataContext as PlayerFFmpegWindowViewModel)?.AbortPlayback(); }
        catch (Exception ex) { AppLogger.Warning("[PlayerFFmpegWindow] PrepareForReplaceClose AbortPlayback: " + ex.Message, "Player", ex); }
        RestoreChromeToOriginalHost();
        DiscardPendingHotSwapHost();
        RecycleRetiredHotSwapHost();
        DiscardLiveHotSwapHost();
        try { CtrPlayerView.Content = null; }
        catch { /* 确保关闭不会因为释放控件资源失败而被阻止 */ }

        try { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); }
        catch { /* 确保关闭不会因为释放事件失败而被阻止 */ }

        ReleaseTopmost();
    }

    /// <summary>Drop the topmost flag through recoverable WPF state, then clear HWND_TOPMOST synchronously.</summary>
    private void ReleaseTopmost()
    {
        // The WPF property is cleared first so that WPF's own state agrees. The native call then
        // removes topmost from the window even if the WPF setter failed.
        try { Topmost = false; }
        catch { /* 确保关闭不会因为释放置顶标志失败而被阻止 */ }
        // Falls back to the current handle when SourceInitialized has not stored one yet.
        User32Class.ClearWindowTopMost(_hwnd != IntPtr.Zero ? _hwnd : new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>
    /// Background watchdog: every 2 seconds, while the window is topmost, probes the UI dispatcher. If the dispatcher
    /// does not respond within 1.5 seconds, topmost is cleared from the background thread so other windows stay usable.
    /// Runs until cancelled.
    /// </summary>
    private void StartTopmostHangWatchdog()
    {
        // Stopping first keeps a second start from leaving an older loop running alongside the new
        // one.
        StopTopmostHangWatchdog();
        _topmostWatchdogCts = new System.Threading.CancellationTokenSource();
        var token = _topmostWatchdogCts.Token;
        // The loop uses this copy, so it keeps probing the handle it started with.
        var hwnd = _hwnd;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // On cancellation, Delay throws OperationCanceledException, which the catch
                    // below turns into a loop exit.
                    await Task.Delay(2000, token).ConfigureAwait(false);
                    if (!User32Class.IsWindowTopMost(hwnd))
                        continue;

                    // RunContinuationsAsynchronously stops TrySetResult on the UI thread from
                    // running the watchdog's continuation inline on that thread.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // If Application.Current or its Dispatcher is null, nothing is queued and tcs
                    // never completes, so the 1.5-second delay wins and the window counts as
                    // unresponsive.
                    try { Application.Current?.Dispatcher?.BeginInvoke(new Action(() => tcs.TrySetResult(true))); }
                    catch { tcs.TrySetResult(false); }
                    var completed = await Task.WhenAny(tcs.Task, Task.Delay(1500, token)).ConfigureAwait(false);
                    // The dispatcher counts as responsive only if the queued callback finished
                    // first with true. For example, if the UI thread is blocked for 5 seconds, the
                    // 1500 ms delay completes first, this is false, and topmost is cleared while
                    // the window still has it.
                    var dispatcherResponsive = completed == tcs.Task && tcs.Task.Status == TaskStatus.RanToCompletion && tcs.Task.Result;
                    // Clear topmost only when the UI thread did not answer in time.
                    if (!dispatcherResponsive && User32Class.IsWindowTopMost(hwnd))
                        User32Class.ClearWindowTopMost(hwnd);
                }
                catch (OperationCanceledException) { break; /* 取消是正常的，不需要处理 */ }
                catch { /* 继续下一轮检测 */ }
            }
        }, token);
    }

    /// <summary>
    /// Can be called repeatedly: after the first call the field is null and the ?. calls do
    /// nothing.
    /// </summary>
    private void StopTopmostHangWatchdog()
    {
        try { _topmostWatchdogCts?.Cancel(); _topmostWatchdogCts?.Dispose(); }
        catch { /* 确保关闭不会因为释放资源失败而被阻止 */ }
        _topmostWatchdogCts = null;
    }
    #endregion

    #region 热备机制 —— 待切候补承载窗口
    /// <summary>
    /// Fullscreen checks go through this property, so they read the live host when one is set and
    /// the XAML flyleafHost otherwise.
    /// </summary>
    private FlyleafHost CurrentVideoHost => _liveHost ?? flyleafHost;

    #region Host
    /// <summary>
    /// 重放切换：在同一窗口里插入一个隐藏的候补 FlyleafHost 承载新的 Player。
    /// 候补 Host 停放在可视区域之外并保持隐藏，直到 CommitPendingHotSwapHost 把 Player 交给主 Host。
    /// </summary>
    private void AttachPendingHotSwapHost(FlyleafLib.MediaPlayer.Player pendingPlayer)
    {
        // 先丢弃上一个尚未提交的候补。
        DiscardPendingHotSwapHost();

        // Drag, key and mouse bindings are turned off so that the hidden candidate never reacts to
        // input meant for the visible player.
        var host = new FlyleafHost
        {
            AttachedDragMove = AttachedDragMoveOptions.None,
            KeyBindings = AvailableWindows.None,
            MouseBindings = AvailableWindows.None
        };
        host.IsHitTestVisible = false;
        host.Focusable = false;
        host.Opacity = 0;
        host.Visibility = Visibility.Hidden;
        host.Width = 1;
        host.Height = 1;
        host.HorizontalAlignment = HorizontalAlignment.Left;
        host.VerticalAlignment = VerticalAlignment.Top;
        // A margin of -32000 together with a 1x1 size places the candidate far outside the visible
        // area, on top of being hidden and transparent.
        host.Margin = new Thickness(-32000, 0, 0, 0);
        host.Background = Brushes.Transparent;

        _pendingHost = host;
        _pendingParked = true;
        // The candidate gets z-index 0 and is inserted first among the children, while flyleafHost
        // gets z-index 1, so the main host always draws above it.
        System.Windows.Controls.Panel.SetZIndex(host, 0);
        System.Windows.Controls.Panel.SetZIndex(flyleafHost, 1);
        videoHost.Children.Insert(0, host);
        // The player is assigned only after the host is in the visual tree. The host's surface and
        // overlay are then hidden right away.
        host.Player = pendingPlayer;
        HidePendingWindows(host);
        // Removing the handler before adding it keeps repeated attaches from subscribing twice.
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        videoHost.LayoutUpdated += VideoHost_LayoutUpdated;
        // Hides the candidate again after the Loaded-priority pass. The reference check skips this
        // if the candidate was committed, discarded or replaced in the meantime.
        host.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_pendingHost, host))
                return;
            HidePendingWindows(host);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// WPF layout can make a newly inserted candidate visible again. Keep the pending host hidden after every
    /// layout pass so only the live FlyleafHost shows video.
    /// </summary>
    private void VideoHost_LayoutUpdated(object sender, EventArgs e)
    {
        // Runs after every layout pass of videoHost for as long as a candidate exists. Commit and
        // discard unhook it.
        if (_pendingHost is FlyleafHost host) HidePendingWindows(host);
    }

    /// <summary>
    /// Each step catches separately, so a failure setting one property still lets the remaining
    /// hides run.
    /// </summary>
    private static void HidePendingWindows(FlyleafHost host)
    {
        try { host.Visibility = Visibility.Hidden; } catch { }
        try { host.Opacity = 0; } catch { }
        HidePendingHostOverlay(host);
        // The parked host's surface stays hidden as well.
        try
        {
            if (host.Surface != null)
            {
                host.Surface.Opacity = 0;
                host.Surface.IsHitTestVisible = false;
                host.Surface.Hide();
            }
        }
        catch { }
    }

    private void RaisePendingHotSwapHost()
    {
        // Intentionally empty: the pending host stays hidden until it is committed.
    }

    private void DetachForegroundFlyleafHost()
    {
        // Intentionally empty: the foreground FlyleafHost is kept while the replacement opens.
    }

    /// <summary>
    /// Moves the candidate's player into flyleafHost unless flyleafHost already shows it. The
    /// candidate host is not disposed here; it becomes the retired host, and
    /// RecycleRetiredHotSwapHost disposes it later.
    /// </summary>
    private void CommitPendingHotSwapHost()
    {
        _pendingParked = false;
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        FlyleafLib.MediaPlayer.Player oldPlayer = null;
        // Reading Player is wrapped, so a host that throws is treated as having no player, and
        // flyleafHost keeps its current one.
        try { oldPlayer = _pendingHost?.Player; } catch { }
        if (oldPlayer != null && !ReferenceEquals(flyleafHost.Player, oldPlayer))
        {
            flyleafHost.Player = oldPlayer;
        }

        var oldPending = _pendingHost;
        _pendingHost = null;
        // The candidate is retired only if it is a different object from flyleafHost, so the main
        // host can never be queued for disposal.
        if (oldPending != null && !ReferenceEquals(oldPending, flyleafHost))
            _retiredHost = oldPending;
        _liveHost = null;
        _chromeOnPending = false;
    }

    private static void HidePendingHostOverlay(FlyleafHost host)
    {
        try
        {
            if (host.Overlay != null)
            {
                host.Overlay.IsHitTestVisible = false;
                host.Overlay.Visibility = Visibility.Collapsed;
                host.Overlay.Hide();
            }
        }
        catch { }
    }

    private void RestoreChromeToOriginalHost()
    {
        _chromeOnPending = false;
    }

    private void SetLiveFullScreen(bool isFullScreen)
    {
        try { flyleafHost.IsFullScreen = isFullScreen; }
        catch { }
    }

    /// <summary>
    /// The layout handler is unhooked before disposal so that it does not keep hiding a host that
    /// is being removed.
    /// </summary>
    private void DiscardPendingHotSwapHost()
    {
        _pendingParked = false;
        videoHost.LayoutUpdated -= VideoHost_LayoutUpdated;
        DisposeHotSwapHost(ref _pendingHost);
    }

    private void RecycleRetiredHotSwapHost()
    {
        DisposeHotSwapHost(ref _retiredHost);
    }

    /// <summary>
    /// Used on close, so it clears both the live and the retired slots.
    /// </summary>
    private void DiscardLiveHotSwapHost()
    {
        DisposeHotSwapHost(ref _liveHost);
        DisposeHotSwapHost(ref _retiredHost);
    }

    /// <summary>
    /// The field is cleared through ref before any teardown, so a nested call sees null and
    /// returns. The player is detached only when it is not the one flyleafHost is showing. Then the
    /// host is removed from videoHost and disposed, with each step catching its own errors.
    /// </summary>
    private void DisposeHotSwapHost(ref FlyleafHost host)
    {
        if (host == null) return;
        var h = host;
        host = null;
        try { if (h.Player != null && !ReferenceEquals(h.Player, flyleafHost.Player)) h.Player = null; }
        catch { }
        try { videoHost.Children.Remove(h); }
        catch { }
        try { h.Dispose(); }
        catch { }
    }

    #endregion

    #endregion

    /// <summary>
    /// Branches are tested in order and the first matching key wins. For example, a dictionary
    /// holding both "Close" and "Focus" only closes. A null dictionary is ignored.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        var dic = message.Value;
        if (dic is null) return;

        if (dic.ContainsKey("ForceClose"))
        {
            // The teardown runs synchronously, ForceClosePlayer is queued on the dispatcher, and a
            // close is also posted straight to the handle, so the window closes even if one of
            // these routes does not act.
            PrepareForReplaceClose();
            Application.Current.Dispatcher.BeginInvoke(new Action(ForceClosePlayer));
            ReleaseTopmost();
            User32Class.PostClose(_hwnd);
        }
        else if (dic.ContainsKey("Close"))
        {
            PrepareForReplaceClose();
            Close();
        }
        else if (dic.ContainsKey("Closing"))
        {
            // 先立刻解除订阅，确保后续消息不会再被处理
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);

            // A repeated "Closing" during a running cleanup is ignored. The subscription has
            // already been removed above.
            if (_isCleaningUp)
            {
                return;
            }
            // Both fields are set before the work is queued, so any Closing event from here on
            // sees the guard.
            _isCleaningUp = true;
            _cleaningUpSinceUtc = DateTime.UtcNow;

            // InvokeAsync runs the cleanup on the UI thread whatever thread published the message.
            // The lambda is async, so it yields at Task.Delay, and a window close arriving at that
            // point is cancelled by the guard.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Stop the player before the view model cleanup and the host disposal.
                    if (flyleafHost?.Player != null)
                    {
                        // The player is stopped first so that CleanupMediaPlayer and host disposal
                        // work on a player that is no longer playing.
                        try { flyleafHost.Player.Stop(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Cleanup] Player.Stop failed: {ex.Message}"); }
                    }

                    var dataContext = this.DataContext as PlayerFFmpegWindowViewModel;
                    if (dataContext != null)
                    {
                        try { dataContext.CleanupMediaPlayer(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Cleanup] CleanupMediaPlayer failed: {ex.Message}"); }
                    }
                    // The hot-swap hosts go before flyleafHost itself, because DisposeHotSwapHost
                    // compares players against flyleafHost.Player.
                    RestoreChromeToOriginalHost();
                    DiscardPendingHotSwapHost();
                    RecycleRetiredHotSwapHost();
                    DiscardLiveHotSwapHost();

                    if (flyleafHost != null)
                    {
                        try { flyleafHost.Player_Disposed(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Cleanup] Player_Disposed failed: {ex.Message}"); }

                        // 🔴 释放优化：确保所有资源完全释放，避免并发访问问题
                        await Task.Delay(100);

                        // Dispose the FlyleafHost as well.
                        try { flyleafHost.Dispose(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Cleanup] FlyleafHost.Dispose failed: {ex.Message}"); }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Clearing the guard in finally means any later close goes through even if the
                    // cleanup threw.
                    _isCleaningUp = false;
                    _cleaningUpSinceUtc = null;
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        else if (dic.ContainsKey("Focus"))
        {
            // Activate, then SetForegroundWindow on the native handle, then Focus, all queued on
            // the UI thread. The native call is skipped if no handle exists yet.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Activate();
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                    User32Class.SetForegroundWindow(hwnd);
                Focus();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        else if (dic.ContainsKey("DragMove"))
            DragMove();
        else if (dic.GetValueOrDefault("WindowState") is WindowState ws)
        {
            // Maximizing through a message also activates and focuses the window.
            WindowState = ws;
            if (WindowState == WindowState.Maximized)
            {
                Activate();
                Focus();
            }
        }
        else if (dic.GetValueOrDefault("Title") is string text)
            Title = text;
        else if (dic.GetValueOrDefault("Topmost") is bool isTopmost)
            Topmost = isTopmost;
        else if (dic.GetValueOrDefault("TrackWidth") is WindowState fullScreenState)
        {
            // The "TrackWidth" key carries a WindowState. Maximized turns on fullscreen in
            // flyleafHost; any other value leaves fullscreen and restores a normal window.
            if (fullScreenState == WindowState.Maximized)
            {
                SetLiveFullScreen(true);
                Activate();
                Focus();
            }
            else
            {
                // 退出全屏并恢复为普通窗口
                SetLiveFullScreen(false);
                WindowState = WindowState.Normal;
            }
        }
        else if (dic.GetValueOrDefault("PrimaryScreenWidth") is WindowState requestedState)
        {
            if (requestedState == WindowState.Maximized)
            {
                // The window is capped at the primary screen's maximized size before it maximizes.
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                WindowState = requestedState;
            }
            else if (CurrentVideoHost.IsFullScreen)
            {
                // A non-maximized request made while in fullscreen only leaves fullscreen and
                // keeps the current WindowState.
                SetLiveFullScreen(false);
            }
            else
            {
                WindowState = requestedState;
            }
        }
        else if (dic.ContainsKey("Hardware"))
        {
            // RenderMode.Default lets WPF use hardware rendering for this window's HwndSource
            // where it is available. The branch does nothing if the window has no HwndSource yet.
            if ((System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.CompositionTarget is { } hardwareTarget)
                hardwareTarget.RenderMode = System.Windows.Interop.RenderMode.Default;
        }
        else if (dic.ContainsKey("Software"))
        {
            // SoftwareOnly forces software rendering for this window only.
            if ((System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.CompositionTarget is { } softwareTarget)
                softwareTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }
        else if (dic.GetValueOrDefault("WidthHeightRatio") is double ratio)
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Whichever dimension is too large is shrunk to match the ratio. For example, with
                // a ratio of 1.78 and a 1000x800 window (1.25), 1.78 > 1.25, so Height becomes
                // 1000 / 1.78 ≈ 562.
                if (ratio > ActualWidth / ActualHeight)
                    Height = ActualWidth / ratio;
                else
                    Width = ActualHeight * ratio;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        else if (dic.ContainsKey("CtrPlayerView"))
            CtrPlayerView.Content = new PlayerView(_eventAggregator, _dialog) { DataContext = new PlayerViewModel(_container, _regionManager, _eventAggregator, _dialog, PlayerEngine.FFmpeg) };
        else if (dic.ContainsKey("TimeSpan"))
        {
            // Runs at Background priority. The cursor is hidden only when fullscreen, or when the
            // window is maximized and active. Otherwise it restores the cursor only if the current
            // override is None, leaving other overrides in place.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // 未指定 HideCursor 时默认隐藏光标
                var hideCursor = dic.GetValueOrDefault("HideCursor") is bool hide ? hide : true;
                // A missing or non-bool "HideCursor" counts as true, as the comment above states.
                if (hideCursor && (flyleafHost.IsFullScreen || (WindowState == WindowState.Maximized && IsActive)))
                {
                    Mouse.OverrideCursor = Cursors.None;
                }
                else
                {
                    if (Mouse.OverrideCursor == Cursors.None)
                        Mouse.OverrideCursor = null;
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        else if (dic.GetValueOrDefault("HasTip") is TipType tip)
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The tip is forwarded to PlayerViewModel only while this window is active;
                // otherwise it is dropped.
                if (IsActive)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "HasTip", tip } }));
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
    }
}
