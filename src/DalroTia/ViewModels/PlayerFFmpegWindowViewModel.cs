using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using FlyleafLib;
using FlyleafLib.MediaFramework.MediaStream;
using FlyleafLib.MediaPlayer;
using Gma.System.MouseKeyHook;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using KeyBinding = FlyleafLib.MediaPlayer.KeyBinding;
using Status = FlyleafLib.MediaPlayer.Status;

namespace DalroTia.ViewModels
{
    /// <summary>
    /// Flyleaf FFmpeg 播放 ViewModel
    /// </summary>
    class PlayerFFmpegWindowViewModel : BindableBase
    {
        /// <summary>
        /// This is the only channel in and out. Incoming messages are filtered to the
        /// PrismManager.PlayerFFmpegWindowViewModel key, and outgoing ones go to the player view
        /// model or the player window.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        private WindowState _windowState;
        /// <summary>
        /// Bound window state. The StateChanged command republishes it, and Escape in KeyHandle
        /// sets it back to Normal from Maximized.
        /// </summary>
        public WindowState WindowState
        {
            get { return _windowState; }
            set { SetProperty(ref _windowState, value); }
        }

        /// <summary>
        /// Set true on window Closing, when playback reaches Ended, and in CleanupMediaPlayer. A
        /// Play message or the Loaded state resets it to false. Many handlers and delayed callbacks
        /// return early while it is true.
        /// </summary>
        private bool _isEnd;
        public bool IsEnd
        {
            get { return _isEnd; }
            set { SetProperty(ref _isEnd, value); }
        }

        /// <summary>
        /// Exists only while the foreground player is playing. StartTimeUpdateTimer replaces it and
        /// StopTimeUpdateTimer sets it to null.
        /// </summary>
        private DispatcherTimer? _timeUpdateTimer;
        private DateTime _lastTimeUpdate = DateTime.MinValue;
        /// <summary>
        /// Also used as the non-HLS delay before the first resume seek in ScheduleResumeSeek.
        /// </summary>
        private const int TIME_UPDATE_INTERVAL_MS = 500;

        /// <summary>
        /// Set by the Loaded state. MediaPlayerLoad polls it once a second and does not create a
        /// player until it is true.
        /// </summary>
        private bool IsLoaded { get; set; }

        private bool _isFullScreen;
        /// <summary>
        /// Setting it publishes the matching window state to the player view model: true sends
        /// Maximized, false sends Normal.
        /// </summary>
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                SetProperty(ref _isFullScreen, value);
                // trackWidth holds a WindowState value, and the same value goes out under both the
                // TrackWidth and the WindowState keys.
                var trackWidth = _isFullScreen ? WindowState.Maximized : WindowState.Normal;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "TrackWidth", trackWidth } }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "WindowState", trackWidth } }));
            }
        }

        /// <summary>
        /// Lock object held while a Time message performs its seek.
        /// </summary>
        protected object monitor = new object();

        private Player? _mediaPlayer;
        /// <summary>
        /// The foreground player. SwapToPendingPlayer replaces it and CleanupMediaPlayer sets it to
        /// null, so delayed callbacks compare it by reference with the player they captured before
        /// acting.
        /// </summary>
        public Player? MediaPlayer
        {
            get { return _mediaPlayer; }
            set { SetProperty(ref _mediaPlayer, value); }
        }

        /// <summary>
        /// Native handle of the player window. The keyboard hook uses it to test foreground and
        /// topmost state, and the emergency close targets it.
        /// </summary>
        public IntPtr PlayerWindowHandle { get; set; }
        /// <summary>
        /// PollPendingHotSwap feeds it the time, pending position, playing flag and speed, and the
        /// swap happens once Observe returns true. It is reset whenever the pending player is not
        /// yet showing video or is still being aligned.
        /// </summary>
        private readonly HotSwapPlaybackReadiness _pendingReadiness = new HotSwapPlaybackReadiness();
        /// <summary>
        /// Second player opened in parallel by StartHotSwapAsync. It stays here until
        /// SwapToPendingPlayer promotes it or AbortHotSwapInternal stops and disposes it.
        /// </summary>
        private Player? _pendingPlayer;
        /// <summary>
        /// Previous foreground player after a swap. DisposePlayerLater disposes it only if this
        /// field still points at it, and CleanupMediaPlayer takes it and disposes it at once.
        /// </summary>
        private Player? _retiredPlayer;
        /// <summary>
        /// Start of the current poll run; PollPendingHotSwap fails the swap once five minutes have
        /// passed since it.
        /// </summary>
        private DateTime _pendingStartedAt;
        /// <summary>
        /// Generation of the active hot swap. StartHotSwapAsync copies it from the message, and
        /// successful swaps and aborts without keepToken increment it. Each async step compares its
        /// captured value against it to drop work from a superseded swap.
        /// </summary>
        private int _hotSwapToken;
        /// <summary>
        /// Foreground play state reported in the HotSwapPlay message. It decides whether the
        /// swapped-in player is played or paused, and whether catch-up pauses or plays it.
        /// </summary>
        private bool _hotSwapWasPlaying;
        /// <summary>
        /// Position in seconds from the message. It is the target of the first pending seek and the
        /// fallback foreground position in CurrentForegroundSeconds.
        /// </summary>
        private double _hotSwapSeconds;
        /// <summary>
        /// Playback rate for the pending player. Catch-up multiplies it for a while, and
        /// RestorePendingClock and the swap set it back.
        /// </summary>
        private double _hotSwapSpeed = 1;
        /// <summary>
        /// True only inside the swap body, so Audio_PropertyChanged does not publish the temporary
        /// volume and mute changes made while handlers move between players.
        /// </summary>
        private bool _ignoreVolumeEvents;
        /// <summary>
        /// Volume from the message or the old player, kept in 0..200. The swap uses it when the old
        /// player's own volume cannot be read.
        /// </summary>
        private int _pendingOldVolume = 50;
        /// <summary>
        /// Set when the pending player's open succeeds. Polling skips the readiness checks until it
        /// has a value.
        /// </summary>
        private DateTime? _pendingOpenedAt;
        /// <summary>
        /// Time of the last seek on the pending player; CatchUpPendingToForeground waits up to 2 s
        /// after it for the position to move.
        /// </summary>
        private DateTime? _pendingLastSeekUtc;
        /// <summary>
        /// Counts live seeks during catch-up. After the first one, catch-up changes the speed
        /// instead of seeking again.
        /// </summary>
        private int _pendingSeekCount;
        /// <summary>
        /// Pending position just before the last catch-up seek. A position still within 0.4 s of it
        /// means the seek has not taken effect yet.
        /// </summary>
        private double _pendingSeekFromSeconds;
        /// <summary>
        /// True while catch-up has raised the pending speed or paused the player;
        /// RestorePendingClock undoes that and clears it.
        /// </summary>
        private bool _pendingClockAdjusted;
        /// <summary>
        /// Start of the current misalignment. Catch-up gives up 8 s after it and lets the swap
        /// proceed.
        /// </summary>
        private DateTime? _pendingAlignStarted;
        private bool _pendingRaised;
        private DispatcherTimer? _hotSwapPollTimer;
        /// <summary>
        /// Set while TryOpenBestEmbeddedAudio opens audio streams, so the OpenCompleted events
        /// those opens raise are not handled as a new media open.
        /// </summary>
        private bool _suppressOpenCompletedHandling;
        /// <summary>
        /// Bumped by each scheduled resume and by CancelHotSwapAutoResume. A delayed resume check
        /// that finds a different value does nothing.
        /// </summary>
        private int _hotSwapResumeGeneration;
        /// <summary>
        /// End of the window in which TryResumeAfterHotSwap may call Play; MinValue means the
        /// window is closed.
        /// </summary>
        private DateTime _hotSwapResumeUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Synthesized master file for the pending player. On a swap it becomes the current temp
        /// file, and on abort it is deleted.
        /// </summary>
        private string? _pendingHlsTempMasterPath;

        /// <summary>由窗口注入：为并行预览创建/揭露/提交到第 2 个 HWND。</summary>
        public Action<Player>? AttachPendingHotSwapHost { get; set; }
        public Action? RaisePendingHotSwapHost { get; set; }
        public Action? DetachForegroundFlyleafHost { get; set; }
        /// <summary>
        /// Invoked right after MediaPlayer is pointed at the swapped-in player; exceptions from it
        /// are swallowed.
        /// </summary>
        public Action? CommitPendingHotSwapHost { get; set; }
        /// <summary>
        /// Invoked by every AbortHotSwapInternal call that disposes the pending player, even when
        /// no pending player exists.
        /// </summary>
        public Action? DiscardPendingHotSwapHost { get; set; }
        /// <summary>
        /// Invoked on the UI thread about 800 ms after a swap.
        /// </summary>
        public Action? RecycleRetiredHotSwapHost { get; set; }

        /// <summary>
        /// Non-null exactly while the global hook is installed. Subscribe and Unsubscribe use it as
        /// their guard, so repeated Loaded or Unloaded states install or remove the hook only once.
        /// </summary>
        IKeyboardMouseEvents? m_GlobalHook;
        /// <summary>
        /// Subscribed with keepSubscriberReferenceAlive false, so the aggregator holds only a weak
        /// reference. Handlers run on the publisher's thread, and only messages keyed to this view
        /// model pass the filter.
        /// </summary>
        public PlayerFFmpegWindowViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) =>
                msg.Key.Equals(PrismManager.PlayerFFmpegWindowViewModel));

            // Window lifecycle hook. The view passes the state name as a string, and unknown names
            // do nothing.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                switch (p as string)
                {
                    case "Loaded":
                        {
                            IsEnd = false;
                            // Asks the window for its player view with a null payload. It then
                            // marks the window loaded so a waiting MediaPlayerLoad can continue,
                            // and installs the keyboard hook.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>() { { "CtrPlayerView", null } }));

                            IsLoaded = true;
                            Subscribe();
                        }
                        break;
                    case "Unloaded":
                        {
                            // Removes the global keyboard hook; the player itself stays alive.
                            Unsubscribe();
                        }
                        break;
                    case "Closing":
                        {
                            // Bumping the request number makes pending resume seeks and error
                            // checks from the last Play stale. Marking the open as handled stops a
                            // late OpenCompleted or failure from acting.
                            _playRequestSequence++;
                            _hlsOpenResultHandled = true;
                            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "Window Closing");
                            _hlsDiagSessionId = null;

                            Unsubscribe();

                            // Set before timers and the hot swap are torn down, so any callback
                            // already queued sees the window as ended.
                            IsEnd = true;

                            Mouse.OverrideCursor = null;

                            //停止计时器
                            StopTimeUpdateTimer();
                            StopHotSwapPollTimer();
                            AbortHotSwapInternal(disposePending: true);

                            // Clears the buffering indicator, stops receiving messages, then tells
                            // the window it may finish closing, so the Closing notice is the last
                            // message sent.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "VlcMediaPlayer", "Buffering" }, { "Buffering", false } }));
                            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>() { { "Closing", null } }));
                        }
                        break;
                    case "StateChanged":
                    {
                        // Forwards the current bound WindowState to the player view model.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "WindowState", WindowState } }));
                    }
                    break;
                }
            });

        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        /// <summary>
        /// 判断 Flyleaf 是否处于实际播放状态。
        /// </summary>
        private static bool IsMediaActivelyPlaying(Player? player)
        {
            // A null player counts as not playing; otherwise either the IsPlaying flag or a
            // Playing status is enough.
            if (player is null)
            {
                return false;
            }

            return player.IsPlaying || player.Status == Status.Playing;
        }

        /// <summary>
        /// 是否处于「停止旧 demuxer → OpenAsync」的过渡期。
        /// 此时 Flyleaf 会短暂上报 Stopped / EncounteredError，应忽略。
        /// </summary>
        private bool ShouldSuppressPlaybackError =>
            DateTime.UtcNow < _suppressPlaybackErrorsUntilUtc;

        /// <summary>
        /// Reads the resume position from the seconds entry. double, float, int and long are taken
        /// as they are, and any other value is parsed from its ToString() with the current culture.
        /// A missing or null entry, or an unparsable string, returns false and leaves result at 0;
        /// for example, an int 90 yields 90.0.
        /// </summary>
        private static bool TryGetSecondsFromDictionary(Dictionary<string, object> dic, out double result)
        {
            result = 0;
            if (!dic.TryGetValue("seconds", out var sec) || sec is null)
            {
                return false;
            }

            switch (sec)
            {
                case double s:
                    result = s;
                    return true;
                case float s:
                    result = s;
                    return true;
                case int s:
                    result = s;
                    return true;
                case long s:
                    result = s;
                    return true;
                default:
                    return double.TryParse(sec.ToString(), out result);
            }
        }

        /// <summary>
        /// 从字典读取快进/快退请求的绝对毫秒数。
        /// 点击与拖动结束统一发送 Time（TimeSpan/double 秒）。
        /// </summary>
        private static bool TryGetSeekMilliseconds(Dictionary<string, object> dic, out int seekMs)
        {
            seekMs = 0;
            if (!dic.TryGetValue("Time", out var timeObj) || timeObj is null)
            {
                return false;
            }

            switch (timeObj)
            {
                case TimeSpan ts:
                    seekMs = (int)ts.TotalMilliseconds;
                    return true;
                case double s:
                    seekMs = (int)TimeSpan.FromSeconds(s).TotalMilliseconds;
                    return true;
                case float s:
                    seekMs = (int)TimeSpan.FromSeconds(s).TotalMilliseconds;
                    return true;
                case int s:
                    seekMs = (int)TimeSpan.FromSeconds(s).TotalMilliseconds;
                    return true;
                case long s:
                    seekMs = (int)TimeSpan.FromSeconds(s).TotalMilliseconds;
                    return true;
                default:
                    if (double.TryParse(timeObj.ToString(), out var sec))
                    {
                        seekMs = (int)TimeSpan.FromSeconds(sec).TotalMilliseconds;
                        return true;
                    }
                    return false;
            }
        }

        /// <summary>
        /// 续播 Seek：
        ///   1) 延迟一段时间（HLS 约 1.5s，其他 0.5s）等播放管线就绪后 Seek；
        ///   2) 再延迟约 6s 校验结果：若预期位置 ≥15s 但实际 curTime 仍在开头附近，再补一次 Seek。
        /// </summary>
        private void ScheduleResumeSeek(double seekSeconds)
        {
            // Both steps capture the play request number, so a newer Play, a Closing or
            // CleanupMediaPlayer cancels them. Positions of zero or less schedule nothing.
            if (seekSeconds <= 0)
            {
                return;
            }

            // The millisecond target is computed once and reused for the recheck; for example,
            // 95.5 s becomes 95500.
            var seekMs = (int)TimeSpan.FromSeconds(seekSeconds).TotalMilliseconds;
            // Captured now, so a later hot swap that changes _pendingIsHls does not change the
            // seek mode of this request.
            var isHls = _pendingIsHls;
            // HLS waits 1500 ms before the first seek and other sources wait 500 ms.
            var delayMs = isHls ? 1500 : TIME_UPDATE_INTERVAL_MS;
            var playRequestId = _playRequestSequence;

            // The delays run on the thread pool, and each step returns to the dispatcher before
            // touching MediaPlayer.
            _ = Task.Run(async () =>
            {
                // 1) 等播放管线就绪后执行第一次 Seek
                await Task.Delay(delayMs);
                await Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    // MediaPlayer is checked again after the delay because it may have been
                    // cleaned up or replaced.
                    if (MediaPlayer is null || IsEnd || playRequestId != _playRequestSequence)
                    {
                        return;
                    }

                    // HLS uses the non-accurate Seek overload; other sources use SeekAccurate.
                    if (isHls)
                    {
                        // HLS 使用非精确 seek 交给解码器跳转
                        MediaPlayer.Seek(seekMs, false);
                    }
                    else
                    {
                        MediaPlayer.SeekAccurate(seekMs);
                    }
                }));

                // 2) 再等一会儿，校验是否真正定位到位
                await Task.Delay(6000);
                await Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    // Runs about 6 s after the first seek, on the UI thread.
                    VerifySeekLanded(seekSeconds, seekMs, playRequestId);
                }));
            });
        }

        /// <summary>
        /// 续播定位校验：预期位置较远（≥15s）却仍停在开头，再补一次 Seek
        /// </summary>
        private void VerifySeekLanded(double seekSeconds, int seekMs, int playRequestId)
        {
            if (MediaPlayer is null || IsEnd || playRequestId != _playRequestSequence)
            {
                return;
            }

            if (seekSeconds < 15)
            {
                return;
            }

            // CurTime is in ticks and is converted to seconds for the comparison.
            var curSec = TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds;
            if (curSec < Math.Min(8, seekSeconds * 0.5))
            {
                MediaPlayer.Seek(seekMs, false);
            }
        }

        // 消息接收
        private async void OnMessageReceived(KeyDictionary message)
        {
            // Routes messages by the string under MediaPlayer. Play, HotSwapPlay and HotSwapAbort
            // are handled with or without a player, while every other command needs an existing
            // MediaPlayer and is dropped otherwise. Because this method is async void, newer
            // messages can arrive during the awaits of the Play path, which is why it checks the
            // request number again after each await.
            var dic = message.Value;
            if (dic != null && dic.ContainsKey("MediaPlayer"))
            {
                // 播放
                if (dic["MediaPlayer"]?.Equals("Play") == true)
                {
                    // A Play message clears the ended flag first. If it carries a rate, it only
                    // changes the speed of the current player; otherwise it opens the Uri.
                    IsEnd = false;
                    if (dic.ContainsKey("rate"))
                    {
                        if (MediaPlayer is not null)
                        {
                            // The rate must arrive as a string in invariant format, for example
                            // "1.5"; non-string or unparsable rates are ignored.
                            var rateValue = dic.GetValueOrDefault("rate") as string;
                            if (rateValue is not null && double.TryParse(rateValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate))
                            {
                                MediaPlayer.Speed = rate;
                            }
                        }
                    }
                    else
                    {
                        // 外部传进来的链接
                        var uri = dic.GetValueOrDefault("Uri");
                        // A missing or non-string Uri makes the message do nothing beyond clearing
                        // IsEnd.
                        if (uri is string mediaUrl)
                        {
                            if (TryGetSecondsFromDictionary(dic, out var seekSeconds))
                            {
                                // Stored in the seconds field, which
                                // HandleMediaPlayerOpenCompleted consumes as the resume position.
                                // Without a seconds entry, the previous value stays.
                                seconds = seekSeconds;
                            }

                            if (MediaPlayer is null)
                            {
                                // The first open creates the player, which waits for the Loaded
                                // state and the Flyleaf engine.
                                await MediaPlayerLoad();
                            }

                            var playUrl = mediaUrl;
                            var sourceMasterUrl = mediaUrl;
                            // The HLS decision drives URL resolution, diagnostics, the playback
                            // config, the resume seek mode and the initial audio activation.
                            var isHLS = FlyleafHlsDiagnostics.IsHlsUrl(playUrl);
                            _openStartedAt = DateTime.UtcNow;
                            _pendingIsHls = isHLS;
                            // After an HLS master opens, an audio track still has to be selected;
                            // ActivateHlsDefaultAudio clears this flag once one is opened.
                            _hlsNeedsInitialAudioActivation = isHLS;

                            // A fresh request number. Every later check against
                            // _playRequestSequence drops this request if another Play has started
                            // meanwhile.
                            var playRequestId = ++_playRequestSequence;
                            // Marked handled until OpenAsync is actually called, so an
                            // OpenCompleted or failure from the previous open is ignored during
                            // resolution and stopping.
                            _hlsOpenResultHandled = true;
                            // The previous request's synthesized master file is deleted and its
                            // preferred audio forgotten before a new one may be set.
                            CleanupHlsTempMasterIfAny();
                            _pendingPreferredHlsAudio = null;
                            // Tells the player view model to show buffering until the open
                            // completes or fails.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "VlcMediaPlayer", "Buffering" }, { "Buffering", true } }));

                            if (isHLS)
                            {
                                _hlsDiagSessionId = FlyleafHlsDiagnostics.BeginSession(playUrl, seconds);
                                FlyleafHlsDiagnostics.ProbeM3u8Async(_hlsDiagSessionId, playUrl, "master");
                                // The watchdog callback describes the current player, IsEnd and
                                // the resume position whenever the diagnostics code asks for it.
                                FlyleafHlsDiagnostics.StartWatchdog(_hlsDiagSessionId, () =>
                                    FlyleafHlsDiagnostics.DescribePlayer(MediaPlayer, IsEnd, seconds));

                                HlsPlaybackUrlResolver.PreferredAudioSpec? preferredAudio = null;
                                // An API-chosen audio URL becomes the preferred track, with a map
                                // index and name if present. It is passed to the resolver and kept
                                // for ActivateHlsDefaultAudio.
                                if (dic.GetValueOrDefault("PreferredHlsAudioUrl") is string apiAudioUrl
                                    && !string.IsNullOrWhiteSpace(apiAudioUrl))
                                {
                                    dic.TryGetValue("PreferredHlsAudioMap", out int apiAudioMapIndex);
                                    dic.TryGetValue("PreferredHlsAudioName", out string? apiAudioName);
                                    preferredAudio = new HlsPlaybackUrlResolver.PreferredAudioSpec
                                    {
                                        Url = apiAudioUrl,
                                        Map = apiAudioMapIndex,
                                        Name = apiAudioName
                                    };
                                    _pendingPreferredHlsAudio = preferredAudio;
                                }

                                // Resolution is best effort: if it throws, the failure is logged
                                // and the original URL is played.
                                try
                                {
                                    var resolved = await HlsPlaybackUrlResolver.ResolveAsync(playUrl, preferredAudio);
                                    if (resolved is not null)
                                    {
                                        FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "HLS_RESOLVE", resolved.Description);
                                        // The source master URL is kept so SwitchHlsAudioFastAsync
                                        // can read its audio list again later; it falls back to
                                        // the requested URL.
                                        _hlsSourceMasterUrl = resolved.SourceMasterUrl ?? sourceMasterUrl;
                                        _hlsCachedMasterAudios = resolved.MasterAudios;
                                        // When the resolver built a synthesized master, the player
                                        // opens that file instead. Its temp path is stored so it
                                        // is deleted on the next Play, on open failure or on
                                        // cleanup.
                                        if (resolved.IsSynthesized && !string.IsNullOrEmpty(resolved.PlayUrl))
                                        {
                                            playUrl = resolved.PlayUrl;
                                            _currentHlsTempMasterPath = resolved.TempMasterPath;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "HLS_RESOLVE_FAIL", ex.Message);
                                }
                            }
                            else
                            {
                                // Non-HLS sources have no diagnostic session, and any running
                                // watchdog is cancelled.
                                _hlsDiagSessionId = null;
                                FlyleafHlsDiagnostics.CancelWatchdog();
                            }

                            // Resolution may take long enough for another Play to start; in that
                            // case this request stops here.
                            if (playRequestId != _playRequestSequence)
                            {
                                return;
                            }

                            // Stops a still-running demuxer and suppresses the error reports that
                            // stopping produces. The request is checked again after this await.
                            await PrepareMediaPlayerForOpenAsync();

                            if (playRequestId != _playRequestSequence)
                            {
                                return;
                            }

                            // From here the open result is live, and
                            // HandleMediaPlayerOpenCompleted and HandleHlsOpenFailure will act on
                            // it.
                            _hlsOpenResultHandled = false;
                            // Open call number. Error checks capture it so a failure callback from
                            // a superseded OpenAsync is not reported.
                            var openCallId = ++_openCallId;
                            // Both branches make the same OpenAsync call; the HLS branch first
                            // applies the HLS demuxer settings and writes a diagnostic log line.
                            // The outcome arrives through MediaPlayer_OpenCompleted.
                            if (isHLS)
                            {
                                ApplyHlsPlaybackConfig();
                                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_ASYNC",
                                    $"调用 OpenAsync, Url={playUrl}, Synthesized={_currentHlsTempMasterPath is not null}, PlayReq={playRequestId}, OpenCall={openCallId}");
                                MediaPlayer.OpenAsync(playUrl, true, true, true, true);
                            }
                            else
                            {
                                MediaPlayer.OpenAsync(playUrl, true, true, true, true);
                            }
                        }
                    }
                }
                else if (dic["MediaPlayer"]?.Equals("HotSwapPlay") == true)
                {
                    // Started without awaiting; the swap reports its result through HotSwapReady
                    // or HotSwapFailed messages.
                    _ = StartHotSwapAsync(dic);
                }
                else if (dic["MediaPlayer"]?.Equals("HotSwapAbort") == true)
                {
                    // Drops any pending player and invalidates the current swap token.
                    AbortHotSwapInternal(disposePending: true);
                }
                else if (MediaPlayer is not null)
                {
                    //暂停
                    if (dic["MediaPlayer"]?.Equals("Pause") == true)
                    {
                        // A user pause or toggle cancels any queued automatic resume from a recent
                        // swap, so that resume cannot restart playback.
                        CancelHotSwapAutoResume();
                        var pause = dic.GetValueOrDefault("Pause");
                        // A bool Pause value sets the state explicitly; any other value toggles.
                        if (pause is bool pauseValue)
                        {
                            if (pauseValue)
                            {
                                MediaPlayer?.Pause();
                            }
                            else
                            {
                                MediaPlayer?.Play();
                            }
                        }
                        else
                        {
                            MediaPlayer?.TogglePlayPause();
                        }
                    }
                    //播放时间更改 （快进、快退）
                    else if (dic["MediaPlayer"]?.Equals("Time") == true)
                    {
                        // Seeks arriving from different publisher threads are serialized on the
                        // monitor.
                        lock (monitor)
                        {
                            // An absolute Time value wins and is sought accurately. Only without
                            // it are Percent, Forward and Backward looked at.
                            if (TryGetSeekMilliseconds(dic, out var seekMs))
                            {
                                //精准定位到当前指针
                                MediaPlayer.SeekAccurate(seekMs);
                                return;
                            }

                            var percent = dic.GetValueOrDefault("Percent");
                            if (percent is double percentValue)
                            {
                                // Percent is a fraction of Duration in ticks. With a 600 s
                                // duration and 0.25, the target is 1,500,000,000 ticks, that is
                                // 150,000 ms, sought non-accurately. Non-double Percent values are
                                // ignored.
                                MediaPlayer.Seek((int)TimeSpan.FromTicks((long)(MediaPlayer.Duration * percentValue)).TotalMilliseconds, false);
                            }
                            else if (dic.ContainsKey("Forward"))
                            {
                                // Forward and Backward step by the player's SeekOffset, which
                                // MediaPlayerLoad sets to 10 s when those shortcuts are
                                // configured.
                                MediaPlayer.SeekForward();
                            }
                            else if (dic.ContainsKey("Backward"))
                            {
                                MediaPlayer.SeekBackward();
                            }
                        }
                    }
                    //静音
                    else if (dic["MediaPlayer"]?.Equals("Mute") == true)
                    {
                        // A bool Mute value sets mute explicitly; otherwise the current mute state
                        // is flipped.
                        if (dic.TryGetValue<bool>("Mute", out var mute))
                        {
                            MediaPlayer.Audio.Mute = mute;
                        }
                        else
                        {
                            MediaPlayer.Audio.Mute = !MediaPlayer.Audio.Mute;
                        }
                    }
                    //音量
                    else if (dic["MediaPlayer"]?.Equals("Volume") == true)
                    {
                        dic.TryGetValue<int>("Volume", out var volume);
                        // Volume is capped at 200; values below 0 pass through unchanged.
                        MediaPlayer.Audio.Volume = volume > 200 ? 200 : volume;
                    }
                    //音频延迟
                    else if (dic["MediaPlayer"]?.Equals("AudioDelay") == true)
                    {
                        dic.TryGetValue<int>("AudioDelay", out var delay);
                        // Converts seconds to ticks: 2 s becomes 2 × 1000 × 10000 = 20,000,000
                        // ticks.
                        MediaPlayer.Config.Audio.Delay = delay * 1000 * 10000; // 秒转换为 Ticks
                    }
                    //更改声道
                    else if (dic["MediaPlayer"]?.Equals("SetAudioTrack") == true)
                    {
                        // The track ID may arrive as int, long, double or text; an unusable ID
                        // ends the message here.
                        dic.TryGetValue<object>("ID", out var id);
                        if (!TryGetTrackId(id, out var trackId))
                        {
                            return;
                        }

                        // If given, FallbackUri is opened as an external audio stream when the
                        // embedded track cannot be opened.
                        var fallbackUri = dic.GetValueOrDefault("FallbackUri") as string;
                        // Position and play state are read on the UI thread right before the
                        // switch, so the new track resumes from the same point.
                        RunOnPlayerUi(() =>
                        {
                            var positionSeconds = MediaPlayer != null
                                ? TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds
                                : 0;
                            var resume = MediaPlayer?.IsPlaying == true;
                            TrySwitchEmbeddedAudioTrack(trackId, fallbackUri, positionSeconds, resume);
                        });
                    }
                    else if (dic["MediaPlayer"]?.Equals("AddSlave") == true)
                    {// 添加外部音轨
                        var uri = dic.GetValueOrDefault("Uri");
                        // The external audio URL is opened in place of the current audio and
                        // resumes at the current position; blank URLs are ignored.
                        if (uri is string url && !string.IsNullOrWhiteSpace(url))
                        {
                            RunOnPlayerUi(() =>
                            {
                                var positionSeconds = MediaPlayer != null
                                    ? TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds
                                    : 0;
                                var resume = MediaPlayer?.IsPlaying == true;
                                TryOpenExternalAudioStream(url, positionSeconds, resume);
                            });
                        }
                    }
                    else if (dic["MediaPlayer"]?.Equals("SwitchHlsAudio") == true)
                    {
                        // Started without awaiting; SwitchHlsAudioFastAsync sets the fallback
                        // order.
                        _ = SwitchHlsAudioFastAsync(dic);
                    }
                    //视图框架比例
                    else if (dic["MediaPlayer"]?.Equals("AspectRatio") == true)
                    {
                        // A blank aspect value selects Custom; otherwise the string goes through
                        // Flyleaf's explicit AspectRatio conversion.
                        dic.TryGetValue<string>("AspectRatio", out var aspect);
                        if (string.IsNullOrWhiteSpace(aspect))
                        {
                            MediaPlayer.Config.Video.AspectRatio = AspectRatio.Custom;
                        }
                        else
                        {
                            MediaPlayer.Config.Video.AspectRatio = (AspectRatio)aspect;
                        }
                    }
                }
            }
        }

        private void MediaPlayer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            //完成播放的时候需要把窗口改为播放停止样式，这是属性赋值操作这次改用事件
            if (MediaPlayer is null || IsEnd)
            {
                // Attached only to the foreground player. It forwards Duration changes. On Status
                // changes it starts or stops the time timer, retries Play during the post-swap
                // resume window, reports HLS open failures and publishes the playing state. All
                // exceptions are swallowed.
                return;
            }

            try
            {
                switch (e.PropertyName)
                {
                    case nameof(Player.Duration):
                        {
                            if (MediaPlayer is null)
                                break;

                            // Duration is published in seconds, so 36,000,000,000 ticks go out as
                            // 3600.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                                { "VlcMediaPlayer", "TimeChanged" }, 
                                { "Duration", TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds } 
                            }));
                            break;
                        }
                    case nameof(Player.Status):
                        if (MediaPlayer is not null)
                        {
                            FlyleafHlsDiagnostics.LogStatusChange(_hlsDiagSessionId, MediaPlayer, e.PropertyName);

                            // HotSwap 过程中，Flyleaf 可能短暂上报非播放状态，
                            // 但用户明明在播放，这里先尝试恢复，避免 UI 图标卡在暂停。
                            if (TryResumeAfterHotSwap(MediaPlayer))
                            {
                                // When the resume window restarted playback, only the timer
                                // starts, and no PlayingPaused message is published for this
                                // status change.
                                if (MediaPlayer.IsPlaying)
                                {
                                    StartTimeUpdateTimer();
                                }
                            }
                            else
                            {
                                //播放/暂停状态改变时，启动或停止计时器
                                if (MediaPlayer.IsPlaying)
                                {
                                    StartTimeUpdateTimer();
                                }
                                else
                                {
                                    StopTimeUpdateTimer();
                                }

                                // A Failed status counts as an HLS open failure only when all
                                // three hold: an HLS diagnostic session is active, the
                                // stop-before-open suppression window has passed, and the open
                                // result has not been handled yet.
                                if (MediaPlayer.Status == Status.Failed 
                                    && !ShouldSuppressPlaybackError
                                    && !string.IsNullOrEmpty(_hlsDiagSessionId)
                                    && !_hlsOpenResultHandled)
                                {
                                    HandleHlsOpenFailure(null);
                                }

                                // Published on each status change outside the resume path, so the
                                // UI icon follows the real play state.
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                                    { "VlcMediaPlayer", "PlayingPaused" }, 
                                    { "PlayingPaused", MediaPlayer.IsPlaying } 
                                }));
                            }
                        }
                        break;
                    case nameof(Player.CurTime):
                        //时间更新现在由计时器处理，不再直接通过CurTime属性变化触发
                        break;
                    default:
                        break;
                }
            }
            catch (Exception) { }
        }

        private void StartTimeUpdateTimer()
        {
            // Any existing timer is stopped first, so at most one runs. Nothing starts when there
            // is no player or it is not playing. The DispatcherTimer belongs to the dispatcher of
            // the thread that calls this method.
            StopTimeUpdateTimer();
            if (MediaPlayer is null || !MediaPlayer.IsPlaying)
            {
                return;
            }

            _timeUpdateTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(TIME_UPDATE_INTERVAL_MS)
            };
            _timeUpdateTimer.Tick += (s, e) =>
            {
                // Each tick checks MediaPlayer again, since it may have been swapped, and
                // publishes its CurTime in seconds; for example, 12,345,000,000 ticks go out as
                // 1234.5.
                if (MediaPlayer is not null && MediaPlayer.IsPlaying)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "CurTime", TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds }
                    }));
                }
            };
            _timeUpdateTimer.Start();
        }

        private void StopTimeUpdateTimer()
        {
            _timeUpdateTimer?.Stop();
            _timeUpdateTimer = null;
        }

        /// <summary>
        /// Resume position in seconds for the next open. A Play message sets it, a successful open
        /// consumes it and resets it to 0, and an open failure resets it.
        /// </summary>
        private double seconds;
        /// <summary>
        /// Identifier of the HLS diagnostic session for the current open, null when none is active.
        /// Each path that ends the session also clears it.
        /// </summary>
        private string? _hlsDiagSessionId;
        /// <summary>
        /// Time the last Play started, used only to measure the open's elapsed time for
        /// diagnostics.
        /// </summary>
        private DateTime _openStartedAt;
        /// <summary>播放请求序号：用于丢弃旧请求的异步回调。</summary>
        private int _playRequestSequence;
        /// <summary>OpenAsync 序号：快速切换时丢弃已被新调用顶掉的回调。</summary>
        private int _openCallId;
        /// <summary>
        /// Whether the current source is HLS. Play and StartHotSwapAsync set it. It picks between
        /// accurate and non-accurate seeks and enables the initial HLS audio activation.
        /// </summary>
        private bool _pendingIsHls;
        /// <summary>
        /// True when no open result is outstanding or it has already been handled. It gates
        /// OpenCompleted handling, failure handling and error publishing, so EncounteredError goes
        /// out at most once per open.
        /// </summary>
        private bool _hlsOpenResultHandled;
        /// <summary>
        /// Synthesized master file backing the foreground player, deleted by
        /// CleanupHlsTempMasterIfAny.
        /// </summary>
        private string? _currentHlsTempMasterPath;
        /// <summary>
        /// Delay in milliseconds before a failure is confirmed and published.
        /// </summary>
        private const int PLAYBACK_ERROR_CONFIRM_MS = 200;
        /// <summary>
        /// Original master playlist URL of the foreground HLS source, read again when its audio
        /// list is not yet cached.
        /// </summary>
        private string? _hlsSourceMasterUrl;
        /// <summary>HLS 内嵌主音轨（API 指定优先）。</summary>
        private HlsPlaybackUrlResolver.PreferredAudioSpec? _pendingPreferredHlsAudio;
        /// <summary>打开主清单成功后是否仍需激活音轨。</summary>
        private bool _hlsNeedsInitialAudioActivation;
        /// <summary>
        /// Audio renditions parsed from the foreground master playlist. They are refreshed on
        /// demand and replaced by a non-empty pending list after a swap.
        /// </summary>
        private IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack> _hlsCachedMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
        /// <summary>
        /// Audio renditions resolved for the pending player, copied into the foreground cache only
        /// when the swap completes.
        /// </summary>
        private IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack> _pendingHlsMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
        private string? _pendingHlsSourceMasterUrl;
        /// <summary>
        /// Audio group and codecs of the pending variant. ActivateEmbeddedHlsAudioAfterHotSwap uses
        /// them to decide whether surround audio must be opened explicitly.
        /// </summary>
        private string? _pendingVariantAudioGroup;
        private string? _pendingVariantCodecs;
        private HlsPlaybackUrlResolver.PreferredAudioSpec? _pendingHotSwapPreferredAudio;
        /// <summary>
        /// 暂停 Flyleaf 错误处理的窗口截至时间（UTC）。
        /// 在 Stop() + OpenAsync 切换阶段设置，避免旧 demuxer 在 Open 完成前上报的状态被误判为流错误。
        /// </summary>
        private DateTime _suppressPlaybackErrorsUntilUtc = DateTime.MinValue;

        private static bool TryGetTrackId(object? value, out int id)
        {
            // Normalizes a track ID. An int is used as is, a long or double is cast with
            // truncation (2.9 becomes 2), and anything else is parsed from its text. Null or
            // unparsable input returns false with id 0.
            id = 0;
            if (value is int intId)
            {
                id = intId;
                return true;
            }
            if (value is long longId)
            {
                id = (int)longId;
                return true;
            }
            if (value is double doubleId)
            {
                id = (int)doubleId;
                return true;
            }
            return value is not null && int.TryParse(value.ToString(), out id);
        }

        private void RunOnPlayerUi(Action action)
        {
            // Runs the action inline when already on the UI thread and otherwise blocks on
            // Dispatcher.Invoke. With no current Application, the action is not run.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
            }
            else
            {
                Application.Current?.Dispatcher?.Invoke(action);
            }
        }

        /// <summary>
        /// 从消息解析首选 Flyleaf HLS 音轨规格（主音轨 Url 优先）。
        /// </summary>
        private static HlsPlaybackUrlResolver.PreferredAudioSpec? BuildPreferredAudioSpec(
            Dictionary<string, object> dic)
        {
            // Returns null unless a non-blank preferred audio URL is present; the map index and
            // name are added when the message carries them.
            if (dic.GetValueOrDefault("PreferredHlsAudioUrl") is not string audioUrl
                || string.IsNullOrWhiteSpace(audioUrl))
            {
                return null;
            }

            dic.TryGetValue("PreferredHlsAudioMap", out int audioMapIndex);
            dic.TryGetValue("PreferredHlsAudioName", out string? audioName);
            return new HlsPlaybackUrlResolver.PreferredAudioSpec
            {
                Url = audioUrl,
                Map = audioMapIndex,
                Name = audioName
            };
        }

        /// <summary>
        /// 快速切换 HLS 主清单音轨：优先用内存中的主音轨 Url；
        /// 取不到时再用 API 的 m3u8 / 内封轨索引兜底，仍失败则重新打开主清单。
        /// </summary>
        private async Task SwitchHlsAudioFastAsync(Dictionary<string, object> dic)
        {
            // Tries three things in order: the cached master audio URI that matches the preferred
            // spec, then the API URL if it differs case-insensitively, then the embedded track ID.
            // Only if all three fail, and both a preferred spec and a master URL exist, is the
            // master reopened through a new Play message.
            if (MediaPlayer is null || IsEnd)
            {
                return;
            }

            var preferred = BuildPreferredAudioSpec(dic);
            var apiAudioUrl = dic.GetValueOrDefault("PreferredHlsAudioUrl") as string;
            var masterUrl = dic.GetValueOrDefault("HlsMasterUrl") as string;
            TryGetTrackId(dic.GetValueOrDefault("EmbeddedTrackId"), out var embeddedTrackId);
            // An embedded track counts only when the key is present and the ID is not negative. A
            // missing key leaves the ID at 0, so the key check is what rules that case out.
            var hasEmbeddedTrack = dic.ContainsKey("EmbeddedTrackId") && embeddedTrackId >= 0;

            var resumePlaying = false;
            var positionSeconds = 0d;
            // Position and play state are read on the UI thread before any await that might let
            // them change.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (MediaPlayer is null)
                {
                    return;
                }

                resumePlaying = MediaPlayer.IsPlaying;
                positionSeconds = TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds;
            });

            // 主清单可能尚未缓存：先拉一次主 m3u8 再匹配
            var masterAudioUri = HlsPlaybackUrlResolver.FindMasterAudioUri(_hlsCachedMasterAudios, preferred);
            // When the cache has no match and a source master URL is known, the master playlist is
            // parsed again and the cache is replaced with the result.
            if (masterAudioUri is null && !string.IsNullOrWhiteSpace(_hlsSourceMasterUrl))
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so the next
                // step returns to the dispatcher explicitly.
                var masters = await HlsPlaybackUrlResolver
                    .ParseMasterAudiosAsync(_hlsSourceMasterUrl)
                    .ConfigureAwait(false);
                _hlsCachedMasterAudios = masters;
                masterAudioUri = HlsPlaybackUrlResolver.FindMasterAudioUri(_hlsCachedMasterAudios, preferred);
            }

            // All three attempts run in one Background-priority dispatcher call, and they stop at
            // the first one that opens audio.
            var switched = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!string.IsNullOrWhiteSpace(masterAudioUri)
                    && TryOpenExternalAudioStream(masterAudioUri, positionSeconds, resumePlaying))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(apiAudioUrl)
                    && !string.Equals(apiAudioUrl, masterAudioUri, StringComparison.OrdinalIgnoreCase)
                    && TryOpenExternalAudioStream(apiAudioUrl, positionSeconds, resumePlaying))
                {
                    return true;
                }

                if (hasEmbeddedTrack
                    && TrySwitchEmbeddedAudioTrack(embeddedTrackId, null, positionSeconds, resumePlaying))
                {
                    return true;
                }

                return false;
            }, DispatcherPriority.Background);

            // Nothing more happens when a switch succeeded, or when there is no preferred spec or
            // master URL to reopen.
            if (switched || preferred is null || string.IsNullOrWhiteSpace(masterUrl))
            {
                return;
            }

            // The message is addressed to this view model, so it comes back through
            // OnMessageReceived as a normal Play. It carries the current position and the
            // preferred audio, with empty strings in place of a missing URL or name.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.PlayerFFmpegWindowViewModel,
                new Dictionary<string, object>
                {
                    { "MediaPlayer", "Play" },
                    { "Uri", masterUrl },
                    { "seconds", positionSeconds },
                    { "PreferredHlsAudioUrl", preferred.Url ?? string.Empty },
                    { "PreferredHlsAudioMap", preferred.Map },
                    { "PreferredHlsAudioName", preferred.Name ?? string.Empty }
                }));
        }

        private bool TryOpenExternalAudioStream(string url, double positionSeconds, bool resumePlaying)
        {
            // Opens an external audio stream on the foreground player with audio enabled and
            // unmuted. Success needs both a successful Open and an opened audio side. It then
            // seeks to the position in whole milliseconds (63.25 s becomes 63250) and plays if
            // asked. HLS URLs get the HLS demuxer settings first.
            if (MediaPlayer is null || IsEnd)
            {
                return false;
            }

            if (FlyleafHlsDiagnostics.IsHlsUrl(url))
            {
                ApplyHlsPlaybackConfig();
            }

            MediaPlayer.Config.Audio.Enabled = true;
            MediaPlayer.Audio.Mute = false;

            var result = MediaPlayer.Open(new ExternalAudioStream { Url = url, Enabled = true }, true, false);
            if (!result.Success || !MediaPlayer.Audio.IsOpened)
            {
                return false;
            }

            if (positionSeconds > 0)
            {
                MediaPlayer.Seek((int)(positionSeconds * 1000), false);
            }

            if (resumePlaying)
            {
                MediaPlayer.Play();
            }

            return true;
        }

        private bool TrySwitchEmbeddedAudioTrack(int id, string? fallbackUri, double positionSeconds, bool resumePlaying)
        {
            // A null stream list or a negative ID goes straight to the fallback. A stream is
            // looked up first by container StreamIndex and then by list position, so ID 1 with no
            // StreamIndex 1 picks the second entry. Any miss, failed open or exception falls back
            // to the external fallbackUri, and returns false when there is none.
            if (MediaPlayer?.Audio?.Streams is null || id < 0)
            {
                return !string.IsNullOrWhiteSpace(fallbackUri) && TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
            }

            try
            {
                // 先按 container StreamIndex 匹配，找不到再按列表下标
                var stream = MediaPlayer.Audio.Streams.FirstOrDefault(s => s.StreamIndex == id);
                if (stream is null && id >= 0 && id < MediaPlayer.Audio.Streams.Count)
                {
                    stream = MediaPlayer.Audio.Streams[id];
                }

                if (stream is null)
                {
                    return !string.IsNullOrWhiteSpace(fallbackUri) && TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
                }

                MediaPlayer.Config.Audio.Enabled = true;
                MediaPlayer.Audio.Mute = false;

                var result = MediaPlayer.Open(stream, true, false);
                if (!result.Success || !MediaPlayer.Audio.IsOpened)
                {
                    return !string.IsNullOrWhiteSpace(fallbackUri) && TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
                }

                if (positionSeconds > 0)
                {
                    MediaPlayer.Seek((int)(positionSeconds * 1000), false);
                }

                if (resumePlaying)
                {
                    MediaPlayer.Play();
                }

                return true;
            }
            catch (Exception)
            {
                return !string.IsNullOrWhiteSpace(fallbackUri) && TryOpenExternalAudioStream(fallbackUri, positionSeconds, resumePlaying);
            }
        }

        private void ActivateEmbeddedHlsAudioAfterHotSwap(Player player)
        {
            // After a swap, audio is enabled on the new player. Non-surround variants only need
            // Play when the foreground was playing. Surround variants, judged from the resolved
            // audio group and codecs, get the best embedded stream opened explicitly, and this is
            // retried after further waits of 300, 800 and 1600 ms while the player is still the
            // current one.
            try
            {
                player.Config.Audio.Enabled = true;
            }
            catch
            {
                // ignored
            }

            var audioGroup = _pendingVariantAudioGroup;
            var variantCodecs = _pendingVariantCodecs;
            if (!VariantNeedsExplicitEmbeddedAudio(audioGroup, variantCodecs))
            {
                if (_hotSwapWasPlaying)
                {
                    try
                    {
                        player.Play();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                return;
            }

            // 环绕声音轨必须显式 Open AudioStream 才会出声
            if (TryOpenBestEmbeddedAudio(player, resumePlaying: _hotSwapWasPlaying, preferSurround: true))
            {
                return;
            }

            var capturedPlayer = player;
            _ = Task.Run(async () =>
            {
                // demuxer / 解码器就绪可能晚于首次尝试
                int[] retryDelaysMs = { 300, 800, 1600 };
                foreach (var delayMs in retryDelaysMs)
                {
                    await Task.Delay(delayMs).ConfigureAwait(false);
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher is null)
                    {
                        return;
                    }

                    var opened = false;
                    await dispatcher.InvokeAsync(() =>
                    {
                        // Setting opened to true here ends the retries because the player was
                        // closed or replaced.
                        if (IsEnd || !ReferenceEquals(MediaPlayer, capturedPlayer))
                        {
                            opened = true; // abort retries after switch/close
                            return;
                        }

                        opened = TryOpenBestEmbeddedAudio(capturedPlayer, resumePlaying: _hotSwapWasPlaying, preferSurround: true);
                    });

                    if (opened)
                    {
                        return;
                    }
                }
            });
        }

        /// <summary>取消迟到的 HotSwap 自动续播，避免用户点暂停后又被抽回播放。</summary>
        private void CancelHotSwapAutoResume()
        {
            // Bumping the generation makes every check scheduled by
            // ScheduleEnsurePlayingAfterHotSwap return, and resetting the deadline closes the
            // resume window for TryResumeAfterHotSwap.
            _hotSwapResumeGeneration++;
            _hotSwapResumeUntilUtc = DateTime.MinValue;
        }

        /// <summary>让 Flyleaf 跟随用户意图继续播放，避免误报 Paused/Stopped 导致 UI 图标不切换。</summary>
        private void EnsurePlayingAfterHotSwap(Player player)
        {
            // 开启 1.5s 的续播窗口，期间状态变化会尝试恢复播放
            _hotSwapResumeUntilUtc = DateTime.UtcNow.AddSeconds(1.5);
            // Ended and Failed players are left alone; otherwise Play is called once now.
            try
            {
                if (player.Status == Status.Ended || player.Status == Status.Failed)
                {
                    return;
                }
                player.Play();
            }
            catch
            {
                // ignored
            }
        }

        private void ScheduleEnsurePlayingAfterHotSwap(Player player)
        {
            // The checks run after further waits of 200, 600 and 1200 ms, that is about 0.2, 0.8
            // and 2.0 s after scheduling. Each one skips if the generation changed, the window
            // ended or the player was replaced. With the 1.5 s window opened by
            // EnsurePlayingAfterHotSwap, the last check finds the window closed, so
            // TryResumeAfterHotSwap returns false there.
            var generation = ++_hotSwapResumeGeneration;
            var captured = player;
            _ = Task.Run(async () =>
            {
                // 分阶段多次检查；generation/capture 双重校验，避免覆盖用户操作。
                int[] delaysMs = { 200, 600, 1200 };
                foreach (var ms in delaysMs)
                {
                    await Task.Delay(ms).ConfigureAwait(false);
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher is null)
                    {
                        return;
                    }

                    await dispatcher.InvokeAsync(() =>
                    {
                        if (generation != _hotSwapResumeGeneration
                            || IsEnd
                            || !ReferenceEquals(MediaPlayer, captured))
                        {
                            return;
                        }

                        if (TryResumeAfterHotSwap(captured) && captured.IsPlaying)
                        {
                            StartTimeUpdateTimer();
                        }
                    });
                }
            });
        }

        private bool TryResumeAfterHotSwap(Player player)
        {
            // Returns true only when it actually called Play. It returns false outside the resume
            // window, for Ended or Failed players, when the player is already playing, or if Play
            // throws.
            if (DateTime.UtcNow > _hotSwapResumeUntilUtc)
            {
                return false;
            }

            try
            {
                // 自然播放完成或失败时不应被续播覆盖
                if (player.Status == Status.Ended || player.Status == Status.Failed)
                {
                    return false;
                }

                // 只要 Flyleaf 已经在播放，就不再调用 Play()。
                if (IsMediaActivelyPlaying(player))
                {
                    return false;
                }

                player.Play();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryOpenBestEmbeddedAudio(Player player, bool resumePlaying, bool preferSurround)
        {
            // Orders the streams, then opens the first one that works. With preferSurround,
            // surround-looking streams come first, then more channels, then a higher codec score:
            // for [aac 2ch, ac3 6ch, eac3 6ch] the order is eac3 (surround name, score 3), then
            // ac3 (6 channels, score 2), then aac. Without it, stereo comes first.
            var streams = player.Audio?.Streams;
            if (streams is null || streams.Count == 0)
            {
                return false;
            }

            // 按环绕声、声道数、编码质量排序
            var ordered = (preferSurround
                    ? streams
                        .OrderByDescending(s => LooksLikeSurroundAudio(s.Codec) || s.Channels > 2)
                        .ThenByDescending(s => s.Channels)
                        .ThenByDescending(s => EmbeddedAudioCodecScore(s.Codec))
                    : streams
                        .OrderBy(s => LooksLikeSurroundAudio(s.Codec) || s.Channels > 2)
                        .ThenBy(s => s.Channels)
                        .ThenByDescending(s => EmbeddedAudioCodecScore(s.Codec)))
                .ToList();

            // Volume and mute are captured before the loop, so the finally block can restore them
            // whichever stream opens.
            var restoreVolume = player.Audio.Volume;
            var restoreMute = player.Audio.Mute;
            try
            {
                // Set for the whole loop, since each Open may raise OpenCompleted.
                _suppressOpenCompletedHandling = true;
                foreach (var stream in ordered)
                {
                    try
                    {
                        player.Config.Audio.Enabled = true;
                        // A stream counts only when Open succeeds and the audio side reports
                        // opened; failures and exceptions move on to the next stream.
                        var result = player.Open(stream, true, false);
                        if (!result.Success || !player.Audio.IsOpened)
                        {
                            continue;
                        }

                        if (resumePlaying)
                        {
                            try
                            {
                                player.Play();
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                        return true;
                    }
                    catch (Exception)
                    {
                        // 尝试下一条
                    }
                }

                return false;
            }
            finally
            {
                // 打开音频流会重置音量/静音，这里恢复
                try
                {
                    player.Audio.Volume = restoreVolume;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    player.Audio.Mute = restoreMute;
                }
                catch
                {
                    // ignored
                }

                // Cleared at Background priority, which the dispatcher runs after Normal-priority
                // work. OpenCompleted handlers already queued by these opens therefore still see
                // the flag set.
                _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _suppressOpenCompletedHandling = false;
                }), DispatcherPriority.Background);
            }
        }

        private static int EmbeddedAudioCodecScore(string? codec)
        {
            // Scores codec names by case-insensitive substring: truehd, atmos, eac3 and ec-3 score
            // 3; ac3 and dts score 2; aac scores 1; anything else or null scores 0. eac3 is tested
            // before ac3 because it contains that substring.
            var value = codec?.ToLowerInvariant() ?? string.Empty;
            if (value.Contains("truehd") || value.Contains("atmos"))
            {
                return 3;
            }
            if (value.Contains("eac3") || value.Contains("ec-3"))
            {
                return 3;
            }
            if (value.Contains("ac3") || value.Contains("dts"))
            {
                return 2;
            }
            if (value.Contains("aac"))
            {
                return 1;
            }
            return 0;
        }

        private static bool VariantNeedsExplicitEmbeddedAudio(string? audioGroup, string? codecs)
        {
            // Only the variant's audio group name and codecs string are inspected.
            return LooksLikeSurroundAudio(audioGroup) || LooksLikeSurroundAudio(codecs);
        }

        private static bool LooksLikeSurroundAudio(string? value)
        {
            // Case-insensitive substring test for eac3, ec-3, ec3, atmos or truehd. Plain ac3 or
            // dts does not match, and blank input gives false.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var lower = value.ToLowerInvariant();
            return lower.Contains("eac3")
                   || lower.Contains("ec-3")
                   || lower.Contains("ec3")
                   || lower.Contains("atmos")
                   || lower.Contains("truehd");
        }

        /// <summary>
        /// 为 HLS 播放设置 Demuxer / 解码参数。
        /// </summary>
        private void ApplyHlsPlaybackConfig()
        {
            ApplyHlsPlaybackConfig(MediaPlayer);
        }

        /// <summary>
        /// Changes the player's live config before an HLS open. Compared with the defaults in
        /// MediaPlayerLoad, it uses a smaller probe (5,000,000 bytes and 5 s of analysis instead of
        /// 50 MB and 10 s) and also turns video acceleration off. A null player is ignored.
        /// </summary>
        private void ApplyHlsPlaybackConfig(Player? player)
        {
            if (player is null)
            {
                return;
            }

            // The global user agent is sent both as FFmpeg's user_agent option and as a raw header
            // line ending in CRLF.
            var ua = App.GlobalVariable.UserAgent;
            // 把 FormatOpt 透传给 HLS 底层 demuxer
            player.Config.Demuxer.FormatOptToUnderlying = true;
            // 不把原始 URL 的查询串透传给底层
            player.Config.Demuxer.DefaultHTTPQueryToUnderlying = false;

            // 关键修复：
            // 4K HLS 场景下 Flyleaf 默认 Demuxer 配置太小，导致
            //   1. FormatContext.ReadFrame 拿到的包在"缓冲不满"阶段就开始喂解码器，
            //   2. H.264 SPS/PPS 还没读到时解码器就收到了非关键帧，
            //   3. 时间轴未及时对齐，之后 Flyleaf 进入不可恢复的错误态。
            player.Config.Demuxer.BufferDuration = 300000000;   // 30s
            // Demuxer durations are ticks of 100 ns, so the buffer value of 300,000,000 is 30 s.
            player.Config.Demuxer.ReadTimeout     = 600000000;   // 60s
            player.Config.Demuxer.OpenTimeout     = 3000000000;  // 300s
            // 关键修复：HLS 多音轨下，FFmpeg 需要扫描更多字节才能发现所有音轨
            player.Config.Demuxer.FormatOpt["probesize"]     = "5000000"; // 5MB
            // probesize is in bytes and analyzeduration in microseconds, as FFmpeg defines them.
            player.Config.Demuxer.FormatOpt["analyzeduration"] = "5000000"; // 5s

            // 关键修复：HTTP 长连接稳定性
            // 长连接可能被服务端/中间件断开
            player.Config.Demuxer.FormatOpt["reconnect"]          = "1";   // 失败后立即重连
            player.Config.Demuxer.FormatOpt["reconnect_streamed"] = "1";   // 流式场景也重连
            player.Config.Demuxer.FormatOpt["reconnect_delay_max"] = "7";  // 最多重试 7s
            player.Config.Demuxer.FormatOpt["user_agent"]         = ua;
            player.Config.Demuxer.FormatOpt["headers"]            = "User-Agent: " + ua + "\r\n";

            player.Config.Demuxer.FormatOpt["extension_picky"]   = "0";
            player.Config.Demuxer.FormatOpt["http_persistent"]   = "0";    // 关闭 keep-alive

            // 允许 crypto / data URI
            player.Config.Demuxer.FormatOpt["protocol_whitelist"] = "file,http,https,tcp,tls,crypto,data";

            player.Config.Decoder.AllowProfileMismatch = true;   // H.264 Baseline 等 profile 不匹配降级为 warn

            // HLS 解码强制走软件路径：关闭硬解让 libavcodec 回退到软件解码（H264/HEVC 均支持）。
            player.Config.Video.VideoAcceleration = false;
        }

        /// <summary>删除播放器会话使用的合成 master 临时文件。</summary>
        private void CleanupHlsTempMasterIfAny()
        {
            var path = _currentHlsTempMasterPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // The field is cleared before deletion, so a second call does nothing.
            _currentHlsTempMasterPath = null;
            HlsPlaybackUrlResolver.TryDeleteTempFile(path);
        }

        /// <summary>
        /// Open 前确保 FFmpeg demuxer 已完整停止。
        /// </summary>
        private async Task PrepareMediaPlayerForOpenAsync()
        {
            if (MediaPlayer is null)
            {
                return;
            }

            try
            {
                // Players in the Stopped, Ended or Failed state are opened directly. Any other
                // state is stopped, error handling is muted for 500 ms, and 150 ms pass before the
                // open. Exceptions from stopping are logged, and the open goes ahead.
                if (MediaPlayer.Status != Status.Stopped
                    && MediaPlayer.Status != Status.Ended
                    && MediaPlayer.Status != Status.Failed)
                {
                    FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "STOP_BEFORE_OPEN",
                        $"Status={MediaPlayer.Status}");
                    _suppressPlaybackErrorsUntilUtc = DateTime.UtcNow.AddMilliseconds(500);
                    MediaPlayer.Stop();
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "STOP_BEFORE_OPEN_FAIL", ex.Message);
            }
        }

        /// <summary>
        /// Flyleaf 播放停止事件：处理失败、播放结束与 HotSwap 后续播。
        /// </summary>
        private void MediaPlayer_PlaybackStopped(object? sender, PlaybackStoppedArgs e)
        {
            // Acts only for the foreground player while the window has not ended. Failed ends the
            // diagnostic session and, outside the suppression window, schedules the delayed error
            // check. Ended marks the window ended and publishes EndReached. The post-swap resume
            // window may undo any other stop. The time timer is stopped in every case.
            if (MediaPlayer is null || IsEnd)
            {
                return;
            }

            try
            {
                FlyleafHlsDiagnostics.LogPlaybackStopped(_hlsDiagSessionId, e, MediaPlayer);

                if (MediaPlayer.Status == Status.Failed)
                {
                    FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "PlaybackStopped Failed");
                    _hlsDiagSessionId = null;
                }

                StopTimeUpdateTimer();

                switch (MediaPlayer.Status)
                {
                    case Status.Failed:
                        // 延迟确认后再判定失败，避免换流时 demuxer 收尾被误判为「流错误」。
                        if (!ShouldSuppressPlaybackError)
                        {
                            // The current request and open numbers are captured, so the error is
                            // dropped if a newer open starts within the 200 ms confirmation delay.
                            var reqId = _playRequestSequence;
                            var callId = _openCallId;
                            _ = PublishEncounteredErrorIfStillRelevantAsync(reqId, callId);
                        }
                        break;
                    case Status.Ended:
                        // Setting IsEnd makes later property and stop events return early until
                        // the next Play.
                        IsEnd = true;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                            PrismManager.PlayerViewModel,
                            new Dictionary<string, object>
                            {
                                { "VlcMediaPlayer", "EndReached" },
                                { "EndReached", null }
                            }));
                        break;
                    default:
                        if (TryResumeAfterHotSwap(MediaPlayer) && MediaPlayer.IsPlaying)
                        {
                            StartTimeUpdateTimer();
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void Audio_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Forwards volume and mute changes of the foreground player's audio only.
            if (MediaPlayer is null || MediaPlayer.Audio is null || IsEnd)
            {
                return;
            }

            if (!ReferenceEquals(sender, MediaPlayer.Audio))
            {
                // HotSwap 期间释放的 pending / old player 也会冒泡 Audio 事件；
                // 必须只接收“当前主播放器”的事件。
                return;
            }

            try
            {
                switch (e.PropertyName)
                {
                    case nameof(Audio.Volume):
                        {
                            // HotSwap 切换期间忽略临时音量变化，避免覆盖用户的音量与静音状态。
                            if (_ignoreVolumeEvents)
                                break;

                            var volume = MediaPlayer.Audio.Volume;
                            // Negative volumes are not published.
                            if (volume >= 0)
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                                    { "VlcMediaPlayer", "VolumeChanged" }, 
                                    { "VolumeChanged", volume } 
                                }));
                            }
                            break;
                        }
                    case nameof(Audio.Mute):
                        {
                            if (!_ignoreVolumeEvents)
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                                    { "VlcMediaPlayer", "MutedUnmuted" }, 
                                    { "MutedUnmuted", MediaPlayer.Audio.Mute } 
                                }));
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 播放器加载
        /// </summary>
        /// <returns></returns>
        private async Task MediaPlayerLoad()
        {
            //解决窗口问题
            while (!IsLoaded)
            {
                // Waits with no upper limit for the window's Loaded state.
                await Task.Delay(1000);
            }

            // 等待 Flyleaf Engine 加载完成
            int retryCount = 0;
            // The engine is polled 100 times at 100 ms intervals, about 10 s in total, before this
            // method gives up with an exception.
            bool engineLoaded = false;
            while (retryCount < 100)
            {
                try
                {
                    if (Engine.IsLoaded)
                    {
                        engineLoaded = true;
                        break;
                    }
                }
                catch
                {
                    // 忽略检查过程中的异常
                }
                await Task.Delay(100);
                retryCount++;
            }

            if (!engineLoaded)
            {
                throw new InvalidOperationException("Flyleaf Engine is not loaded. Cannot create Config object. Please check if Engine.Start() succeeded in App.xaml.cs.");
            }

            // 在 UI 线程创建 Config 和 Player 对象
            Config? config = null;
            // Config is created on the UI thread; an exception from its constructor is rethrown to
            // the awaiting caller.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    config = new Config();
                }
                catch (Exception ex)
                {
                    _ = ex.InnerException;
                    throw;
                }
            });

            if (config is null)
            {
                throw new InvalidOperationException("Failed to create Config object");
            }

            // 将 Player 对象的创建也放到 UI 线程
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Demuxer defaults for every source. Any exception while setting them is
                // swallowed, and the player is still created.
                try
                {
                    // 把 FormatOpt 透传给 HLS 底层 demuxer
                    config.Demuxer.FormatOptToUnderlying = true;

                    // 不把原始 URL 的查询串透传给底层
                    config.Demuxer.DefaultHTTPQueryToUnderlying = false;

                    // 关键修复：放宽 Demuxer 缓冲与超时
                    config.Demuxer.BufferDuration = 300000000;    // 30s
                    config.Demuxer.ReadTimeout     = 600000000;  // 60s
                    config.Demuxer.OpenTimeout     = 3000000000; // 300s
                    // 关键修复：HLS 多音轨下，FFmpeg 需要扫描更多字节才能发现所有音轨
                    config.Demuxer.FormatOpt["probesize"]     = "52428800"; // 50MB
                    // These values are larger than the HLS override: 52,428,800 bytes is 50 MiB,
                    // and 10,000,000 µs is 10 s.
                    config.Demuxer.FormatOpt["analyzeduration"] = "10000000"; // 10s

                    // 关键修复：HTTP 长连接稳定性
                    // 长连接可能被服务端/中间件断开
                    config.Demuxer.FormatOpt["reconnect"]          = "1";   // 失败后立即重连
                    config.Demuxer.FormatOpt["reconnect_streamed"] = "1";   // 流式场景也重连
                    config.Demuxer.FormatOpt["reconnect_delay_max"] = "7";  // 最多重试 7s
                    config.Demuxer.FormatOpt["user_agent"]         = App.GlobalVariable.UserAgent;
                    config.Demuxer.FormatOpt["headers"]            = "User-Agent: " + App.GlobalVariable.UserAgent + "\r\n";

                    config.Demuxer.FormatOpt["extension_picky"]   = "0";
                    config.Demuxer.FormatOpt["http_persistent"]   = "0";   // 关闭 keep-alive

                    // 允许 crypto / data URI
                    config.Demuxer.FormatOpt["protocol_whitelist"] = "file,http,https,tcp,tls,crypto,data";

                    config.Decoder.AllowProfileMismatch = true;   // H.264 Baseline 等 profile 不匹配降级为 warn
                    FlyleafHlsDiagnostics.Log(null, "PLAYER_CONFIG",
                        "Demuxer defaults: FormatOptToUnderlying=true, no query forwarding, OpenTimeout=300s, protocol_whitelist enabled");
                }
                catch (Exception) { }

                //先判断是否启用快捷键
                if (App.GlobalVariable.SettingConstant.IsEnableKeys)
                {
                    //加载快捷键绑定
                    var shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;
                    // Shortcut bindings are built only when keys are enabled and a shortcut list
                    // exists. For each known title, the first matching entry supplies the
                    // modifiers. The bound key is its first key outside the LeftShift to RightAlt
                    // range, which in WPF's Key enum holds exactly the six Shift, Ctrl and Alt
                    // keys.
                    if (shortcutKeys != null)
                    {
                        var keyBindings = new List<KeyBinding>();
                        if (shortcutKeys.Any(x => x.Title == "Play/Pause"))
                        {
                            ShortcutKeyModel playPauseKeys = shortcutKeys.First(x => x.Title == "Play/Pause");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.TogglePlayPause,
                                Alt = playPauseKeys.Keys.Contains(Key.RightAlt) || playPauseKeys.Keys.Contains(Key.LeftAlt),
                                Shift = playPauseKeys.Keys.Contains(Key.LeftShift) || playPauseKeys.Keys.Contains(Key.RightShift),
                                Ctrl = playPauseKeys.Keys.Contains(Key.LeftCtrl) || playPauseKeys.Keys.Contains(Key.RightCtrl),
                                Key = playPauseKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Volume Up"))
                        {
                            ShortcutKeyModel volumeUpKeys = shortcutKeys.First(x => x.Title == "Volume Up");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.VolumeUp,
                                Alt = volumeUpKeys.Keys.Contains(Key.RightAlt) || volumeUpKeys.Keys.Contains(Key.LeftAlt),
                                Shift = volumeUpKeys.Keys.Contains(Key.LeftShift) || volumeUpKeys.Keys.Contains(Key.RightShift),
                                Ctrl = volumeUpKeys.Keys.Contains(Key.LeftCtrl) || volumeUpKeys.Keys.Contains(Key.RightCtrl),
                                Key = volumeUpKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Volume Down"))
                        {
                            ShortcutKeyModel volumeDownKeys = shortcutKeys.First(x => x.Title == "Volume Down");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.VolumeDown,
                                Alt = volumeDownKeys.Keys.Contains(Key.RightAlt) || volumeDownKeys.Keys.Contains(Key.LeftAlt),
                                Shift = volumeDownKeys.Keys.Contains(Key.LeftShift) || volumeDownKeys.Keys.Contains(Key.RightShift),
                                Ctrl = volumeDownKeys.Keys.Contains(Key.LeftCtrl) || volumeDownKeys.Keys.Contains(Key.RightCtrl),
                                Key = volumeDownKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        // Fast Forward and Rewind both set the same 10 s SeekOffset, which
                        // SeekForward and SeekBackward use.
                        if (shortcutKeys.Any(x => x.Title == "Fast Forward"))
                        {
                            config.Player.SeekOffset = 100000000; // 以 10s 为一步
                            ShortcutKeyModel fastForwardKeys = shortcutKeys.First(x => x.Title == "Fast Forward");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.SeekForward,
                                Alt = fastForwardKeys.Keys.Contains(Key.RightAlt) || fastForwardKeys.Keys.Contains(Key.LeftAlt),
                                Shift = fastForwardKeys.Keys.Contains(Key.LeftShift) || fastForwardKeys.Keys.Contains(Key.RightShift),
                                Ctrl = fastForwardKeys.Keys.Contains(Key.LeftCtrl) || fastForwardKeys.Keys.Contains(Key.RightCtrl),
                                Key = fastForwardKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Rewind"))
                        {
                            config.Player.SeekOffset = 100000000; // 以 10s 为一步
                            ShortcutKeyModel rewindKeys = shortcutKeys.First(x => x.Title == "Rewind");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.SeekBackward,
                                Alt = rewindKeys.Keys.Contains(Key.RightAlt) || rewindKeys.Keys.Contains(Key.LeftAlt),
                                Shift = rewindKeys.Keys.Contains(Key.LeftShift) || rewindKeys.Keys.Contains(Key.RightShift),
                                Ctrl = rewindKeys.Keys.Contains(Key.LeftCtrl) || rewindKeys.Keys.Contains(Key.RightCtrl),
                                Key = rewindKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Full Screen"))
                        {
                            ShortcutKeyModel fullScreenKeys = shortcutKeys.First(x => x.Title == "Full Screen");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.FullScreen,
                                Alt = fullScreenKeys.Keys.Contains(Key.RightAlt) || fullScreenKeys.Keys.Contains(Key.LeftAlt),
                                Shift = fullScreenKeys.Keys.Contains(Key.LeftShift) || fullScreenKeys.Keys.Contains(Key.RightShift),
                                Ctrl = fullScreenKeys.Keys.Contains(Key.LeftCtrl) || fullScreenKeys.Keys.Contains(Key.RightCtrl),
                                Key = fullScreenKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        if (shortcutKeys.Any(x => x.Title == "Exit Full Screen"))
                        {
                            ShortcutKeyModel exitFullScreenKeys = shortcutKeys.First(x => x.Title == "Exit Full Screen");
                            keyBindings.Add(new KeyBinding()
                            {
                                Action = KeyBindingAction.NormalScreen,
                                Alt = exitFullScreenKeys.Keys.Contains(Key.RightAlt) || exitFullScreenKeys.Keys.Contains(Key.LeftAlt),
                                Shift = exitFullScreenKeys.Keys.Contains(Key.LeftShift) || exitFullScreenKeys.Keys.Contains(Key.RightShift),
                                Ctrl = exitFullScreenKeys.Keys.Contains(Key.LeftCtrl) || exitFullScreenKeys.Keys.Contains(Key.RightCtrl),
                                Key = exitFullScreenKeys.Keys.First(x => x < Key.LeftShift || x > Key.RightAlt),
                            });
                        }

                        // Replaces Flyleaf's key bindings with the configured ones only.
                        config.Player.KeyBindings = new KeysConfig() { Keys = keyBindings };
                    }
                }

                // 创建主 Player 实例
                MediaPlayer = new Player(config);
                MediaPlayer.PlaybackStopped += MediaPlayer_PlaybackStopped;
                MediaPlayer.PropertyChanged += MediaPlayer_PropertyChanged;
                MediaPlayer.OpenCompleted += MediaPlayer_OpenCompleted;
                MediaPlayer.Audio.PropertyChanged += Audio_PropertyChanged;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// 并行预览 HotSwap：第 2 Player 与预览宿主同步创建，不碰前台 MediaPlayer。
        /// </summary>
        private async Task StartHotSwapAsync(Dictionary<string, object> dic)
        {
            // The flow is: read token, play state, position and rate; abort any older pending
            // player; resolve an HLS master; create and attach the preview player on the UI
            // thread; open it; start polling. Every await is followed by a token and IsEnd check,
            // and failures are reported as HotSwapFailed with the message's token.
            if (IsEnd)
            {
                return;
            }

            var uri = dic.GetValueOrDefault("Uri");
            if (uri is not string mediaUrl || string.IsNullOrWhiteSpace(mediaUrl))
            {
                // An invalid URL fails before the token is stored, so any current swap keeps
                // running.
                PublishHotSwapFailed(ReadHotSwapToken(dic), "Invalid video URL");
                return;
            }

            var token = ReadHotSwapToken(dic);
            _hotSwapToken = token;
            // Only a bool true counts as playing; a missing or non-bool value means paused.
            _hotSwapWasPlaying = dic.GetValueOrDefault("WasPlaying") is bool wasPlayingValue && wasPlayingValue;
            _hotSwapSeconds = 0;
            if (TryGetSecondsFromDictionary(dic, out var swapSeconds))
            {
                _hotSwapSeconds = swapSeconds;
            }

            // The rate must be invariant-format text. Missing, unparsable, zero or negative values
            // become 1.
            if (!double.TryParse(dic.GetValueOrDefault("rate") as string ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) || rate <= 0)
            {
                rate = 1;
            }
            _hotSwapSpeed = rate;

            // keepToken leaves the token just taken from the message in place while the previous
            // pending player and its state are discarded.
            AbortHotSwapInternal(disposePending: true, keepToken: true);

            if (MediaPlayer is null)
            {
                PublishHotSwapFailed(token, "Player not ready");
                return;
            }

            try
            {
                // Volume comes from the message, else the current player's volume, else 50, and
                // ReadHotSwapVolume clamps it to 0..200.
                _pendingOldVolume = ReadHotSwapVolume(dic, MediaPlayer.Audio?.Volume ?? 50);
            }
            catch
            {
                _pendingOldVolume = ReadHotSwapVolume(dic, 50);
            }

            var playUrl = mediaUrl;
            var isHLS = FlyleafHlsDiagnostics.IsHlsUrl(playUrl);
            string? pendingTempMaster = null;
            _pendingHlsMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
            // The pending HLS fields start from plain defaults; the resolution below may replace
            // them.
            _pendingHlsSourceMasterUrl = isHLS ? mediaUrl : null;
            _pendingVariantAudioGroup = null;
            _pendingVariantCodecs = null;
            _pendingHotSwapPreferredAudio = null;

            if (isHLS)
            {
                try
                {
                    // Preferred audio comes from this message or, failing that, from the last Play
                    // request.
                    var preferredAudio = BuildPreferredAudioSpec(dic) ?? _pendingPreferredHlsAudio;
                    _pendingHotSwapPreferredAudio = preferredAudio;
                    var resolved = await HlsPlaybackUrlResolver.ResolveAsync(playUrl, preferredAudio);
                    // A newer swap or a closing window makes this result stale, and its temp
                    // master file is deleted so it is not left behind.
                    if (token != _hotSwapToken || IsEnd)
                    {
                        if (resolved?.TempMasterPath is not null)
                        {
                            HlsPlaybackUrlResolver.TryDeleteTempFile(resolved.TempMasterPath);
                        }

                        return;
                    }

                    if (resolved is not null)
                    {
                        _pendingHlsSourceMasterUrl = resolved.SourceMasterUrl ?? mediaUrl;
                        _pendingVariantAudioGroup = resolved.VariantAudioGroup;
                        _pendingVariantCodecs = resolved.VariantCodecs;
                        // An empty resolved audio list leaves the pending list empty, so the swap
                        // will not replace the cache.
                        if (resolved.MasterAudios.Count > 0)
                        {
                            _pendingHlsMasterAudios = resolved.MasterAudios;
                        }

                        // A synthesized master is played instead of the URL, and its temp path
                        // travels with the pending player.
                        if (resolved.IsSynthesized && !string.IsNullOrEmpty(resolved.PlayUrl))
                        {
                            playUrl = resolved.PlayUrl;
                            pendingTempMaster = resolved.TempMasterPath;
                        }
                    }
                }
                catch (Exception)
                {
                    // master resolve is best-effort; keep original URL on failure.
                }
            }

            // Player 与预览 HWND 必须在 UI 线程创建。
            var pending = default(Player);
            // Checked again on the UI thread, because the token, IsEnd or the foreground player
            // may have changed during resolution.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsEnd || token != _hotSwapToken || MediaPlayer is null)
                {
                    return;
                }

                pending = CreateHotSwapPlayer();
                try
                {
                    // Muted so the preview does not play audio over the foreground player.
                    pending.Audio.Mute = true;
                }
                catch
                {
                    // ignored
                }
                if (isHLS)
                {
                    ApplyHlsPlaybackConfig(pending);
                }

                // OpenCompleted of the pending player goes to PendingPlayer_OpenCompleted until
                // the swap detaches it.
                pending.OpenCompleted += PendingPlayer_OpenCompleted;
                _pendingPlayer = pending;
                // The per-attempt alignment state starts clean for this player.
                _pendingIsHls = isHLS;
                _pendingOpenedAt = null;
                _pendingLastSeekUtc = null;
                _pendingSeekCount = 0;
                _pendingSeekFromSeconds = 0;
                _pendingClockAdjusted = false;
                _pendingAlignStarted = null;
                _pendingRaised = false;

                try
                {
                    // If the window cannot host the preview, the player is disposed and the swap
                    // fails. pending stays null, and the temp file is removed below.
                    AttachPendingHotSwapHost?.Invoke(pending);
                }
                catch (Exception)
                {
                    pending.OpenCompleted -= PendingPlayer_OpenCompleted;
                    try
                    {
                        pending.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }
                    _pendingPlayer = null;
                    pending = null;
                    PublishHotSwapFailed(token, "Preview surface failed");
                }
            });

            // A null pending player means creation was skipped or failed.
            if (pending is null)
            {
                if (pendingTempMaster is not null)
                {
                    HlsPlaybackUrlResolver.TryDeleteTempFile(pendingTempMaster);
                }

                return;
            }

            // The temp master is assigned to the pending player only once the player exists.
            _pendingHlsTempMasterPath = pendingTempMaster;
            // OpenAsync returns before opening finishes; PendingPlayer_OpenCompleted handles the
            // result.
            pending.OpenAsync(playUrl, true, true, true, true);

            if (token != _hotSwapToken || IsEnd)
            {
                return;
            }

            // Polling starts only if this swap is still current.
            StartHotSwapPollTimer(token);
        }

        /// <summary>
        /// Builds a fresh Config with the same demuxer settings as ApplyHlsPlaybackConfig, video
        /// acceleration off and audio enabled, for HLS and other sources alike. Statistics are
        /// switched on, and any failure to do so is ignored.
        /// </summary>
        private Player CreateHotSwapPlayer()
        {
            var config = new Config();
            config.Demuxer.FormatOptToUnderlying = true;
            config.Demuxer.DefaultHTTPQueryToUnderlying = false;
            config.Demuxer.BufferDuration = 300000000;
            config.Demuxer.ReadTimeout = 600000000;
            config.Demuxer.OpenTimeout = 3000000000;
            config.Demuxer.FormatOpt["probesize"] = "5000000";
            config.Demuxer.FormatOpt["analyzeduration"] = "5000000";
            config.Demuxer.FormatOpt["reconnect"] = "1";
            config.Demuxer.FormatOpt["reconnect_streamed"] = "1";
            config.Demuxer.FormatOpt["reconnect_delay_max"] = "7";
            config.Demuxer.FormatOpt["user_agent"] = App.GlobalVariable.UserAgent;
            config.Demuxer.FormatOpt["headers"] = "User-Agent: " + App.GlobalVariable.UserAgent + "\r\n";
            config.Demuxer.FormatOpt["extension_picky"] = "0";
            config.Demuxer.FormatOpt["http_persistent"] = "0";
            config.Demuxer.FormatOpt["protocol_whitelist"] = "file,http,https,tcp,tls,crypto,data";
            config.Decoder.AllowProfileMismatch = true;
            config.Video.VideoAcceleration = false;
            config.Audio.Enabled = true;
            try
            {
                // 后台预览开启统计
                config.Player.Stats = true;
            }
            catch
            {
                // ignored
            }

            return new Player(config);
        }

        /// <summary>
        /// Handles the pending player's open result on the UI thread, re-posting itself when raised
        /// on another thread. Events from a player that is no longer the pending one, or that
        /// arrive after the window ended, are ignored. On success the player plays at the swap
        /// rate, seeks to the swap position and records the open time that unlocks polling. A
        /// failure or an exception reports HotSwapFailed and aborts.
        /// </summary>
        private void PendingPlayer_OpenCompleted(object? sender, OpenCompletedArgs e)
        {
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                _ = dispatcher.BeginInvoke(() => PendingPlayer_OpenCompleted(sender, e));
                return;
            }

            var capturedToken = _hotSwapToken;
            var pending = _pendingPlayer;
            if (pending is null || !ReferenceEquals(sender, pending) || capturedToken != _hotSwapToken || IsEnd)
            {
                return;
            }

            if (!e.Success)
            {
                PublishHotSwapFailed(capturedToken, "Open failed");
                AbortHotSwapInternal(disposePending: true, keepToken: true);
                return;
            }

            try
            {
                pending.Play();
                // The speed is set only when it differs from the swap rate by more than 0.01.
                if (_hotSwapSpeed > 0 && Math.Abs(pending.Speed - _hotSwapSpeed) > 0.01)
                {
                    pending.Speed = _hotSwapSpeed;
                }

                if (_hotSwapSeconds > 0)
                {
                    // For example, 42.5 s becomes 42500 ms. HLS seeks non-accurately and other
                    // sources seek accurately.
                    var seekMs = (int)TimeSpan.FromSeconds(_hotSwapSeconds).TotalMilliseconds;
                    if (_pendingIsHls)
                    {
                        pending.Seek(seekMs, false);
                    }
                    else
                    {
                        pending.SeekAccurate(seekMs);
                    }

                    // The seek time arms the wait in CatchUpPendingToForeground. With a pre-seek
                    // position of 0, any position past 0.4 s counts as landed.
                    _pendingLastSeekUtc = DateTime.UtcNow;
                    _pendingSeekFromSeconds = 0;
                }

                _pendingOpenedAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                PublishHotSwapFailed(capturedToken, ex.Message);
                AbortHotSwapInternal(disposePending: true, keepToken: true);
            }
        }

        /// <summary>
        /// Polls every 250 ms at Background priority and records the start time for the five-minute
        /// limit; any earlier poll timer is stopped first.
        /// </summary>
        private void StartHotSwapPollTimer(int token)
        {
            StopHotSwapPollTimer();
            _pendingStartedAt = DateTime.UtcNow;
            _hotSwapPollTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // The token is captured, so a poll for a superseded swap stops its own timer.
            _hotSwapPollTimer.Tick += (_, _) => PollPendingHotSwap(token);
            _hotSwapPollTimer.Start();
        }

        private void StopHotSwapPollTimer()
        {
            try
            {
                _hotSwapPollTimer?.Stop();
                _hotSwapPollTimer = null;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// On each tick, in order: stop if the swap is stale or the pending player is gone; fail
        /// after five minutes; fail on Failed status; wait for the open to complete, for video to
        /// show and for alignment; then let the readiness tracker decide, and swap once it agrees.
        /// Exceptions are swallowed, and the next tick tries again.
        /// </summary>
        private void PollPendingHotSwap(int token)
        {
            if (token != _hotSwapToken || IsEnd)
            {
                StopHotSwapPollTimer();
                return;
            }

            var pending = _pendingPlayer;
            if (pending is null)
            {
                StopHotSwapPollTimer();
                return;
            }

            if (DateTime.UtcNow - _pendingStartedAt > TimeSpan.FromMinutes(5))
            {
                PublishHotSwapFailed(token, "New stream did not become ready");
                AbortHotSwapInternal(disposePending: true, keepToken: true);
                return;
            }

            try
            {
                if (pending.Status == Status.Failed)
                {
                    StopHotSwapPollTimer();
                    PublishHotSwapFailed(token, "FFmpeg playback error");
                    AbortHotSwapInternal(disposePending: true, keepToken: true);
                    return;
                }

                if (!_pendingOpenedAt.HasValue)
                {
                    return;
                }

                if (!IsPendingVideoReady(pending))
                {
                    _pendingReadiness.Reset();
                    return;
                }

                if (CatchUpPendingToForeground(pending))
                {
                    _pendingReadiness.Reset();
                    return;
                }

                if (!_pendingReadiness.Observe(DateTime.UtcNow, SafePlayerSeconds(pending), pending.IsPlaying, _hotSwapSpeed))
                {
                    return;
                }

                StopHotSwapPollTimer();
                SwapToPendingPlayer(token);
            }
            catch (Exception)
            {
                // 轮询中的异常吞掉即可
            }
        }

        /// <summary>
        /// 把 pending 解码进度对齐到前台当前位置。
        /// </summary>
        private bool CatchUpPendingToForeground(Player pending)
        {
            // Returns true while the pending player is still being aligned, and false once it is
            // within 1.5 s of the foreground or after 8 s of trying. Right after a seek, a
            // position still within 0.4 s of the pre-seek one, less than 2 s after the seek, means
            // the seek has not landed, so it waits.
            if (_pendingLastSeekUtc.HasValue)
            {
                var sinceSeek = (DateTime.UtcNow - _pendingLastSeekUtc.Value).TotalSeconds;
                var pendingNow = SafePlayerSeconds(pending);
                if (Math.Abs(pendingNow - _pendingSeekFromSeconds) <= 0.4 && sinceSeek < 2)
                {
                    return true;
                }
            }

            const double lagSec = 1.5;
            // Example: the foreground is at 120.0 s and the pending player at 117.0 s, a gap of
            // 3.0 s. The first time, the pending player is sought to 120.3 s (120.0 s if the
            // foreground is paused). Later it plays at 1.8 times the swap rate, or 2.5 times when
            // the gap exceeds 4 s. A negative gap means the pending player is ahead.
            var targetSec = CurrentForegroundSeconds();
            var gap = targetSec - SafePlayerSeconds(pending);

            // A gap within ±1.5 s counts as aligned: any speed or pause change is undone and the
            // alignment timer is cleared.
            if (gap >= -lagSec && gap <= lagSec)
            {
                RestorePendingClock(pending);
                _pendingAlignStarted = null;
                return false;
            }

            // The 8 s limit runs from the first misaligned poll. After it, the clock is restored
            // and the swap may continue misaligned.
            _pendingAlignStarted ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _pendingAlignStarted.Value).TotalSeconds >= 8)
            {
                RestorePendingClock(pending);
                _pendingAlignStarted = null;
                return false;
            }

            if (gap > lagSec)
            {
                // Only one live seek is issued per attempt; later lags are closed by speed.
                if (_pendingSeekCount == 0)
                {
                    SeekPendingToLive(pending, 0.3);
                    _pendingLastSeekUtc = DateTime.UtcNow;
                    _pendingSeekCount = 1;
                    return true;
                }

                try
                {
                    pending.Play();
                }
                catch
                {
                    // ignored
                }

                // 落后较多时提高追赶速度
                var multiplier = gap > 4 ? 2.5 : 1.8;
                try
                {
                    pending.Speed = _hotSwapSpeed * multiplier;
                }
                catch
                {
                    // ignored
                }

                _pendingClockAdjusted = true;
                return true;
            }

            // The pending player is ahead, so it runs at the normal rate, and if the foreground is
            // playing it is paused so the foreground can catch up.
            try
            {
                pending.Speed = _hotSwapSpeed;
            }
            catch
            {
                // ignored
            }

            if (_hotSwapWasPlaying)
            {
                try
                {
                    pending.Pause();
                }
                catch
                {
                    // ignored
                }

                _pendingClockAdjusted = true;
            }

            return true;
        }

        /// <summary>
        /// Undoes catch-up only if it changed something: the rate goes back to the swap rate and,
        /// when the foreground was playing, Play is called again after a catch-up pause.
        /// </summary>
        private void RestorePendingClock(Player pending)
        {
            if (!_pendingClockAdjusted)
            {
                return;
            }

            try
            {
                pending.Speed = _hotSwapSpeed;
            }
            catch
            {
                // ignored
            }

            if (_hotSwapWasPlaying)
            {
                try
                {
                    pending.Play();
                }
                catch
                {
                    // ignored
                }
            }

            _pendingClockAdjusted = false;
        }

        /// <summary>
        /// Foreground position in seconds. When there is no player, or its time is NaN or not above
        /// 0, it falls back to the swap position from the message, or 0.
        /// </summary>
        private double CurrentForegroundSeconds()
        {
            try
            {
                if (MediaPlayer is not null)
                {
                    var cur = TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds;
                    if (!double.IsNaN(cur) && cur > 0)
                    {
                        return cur;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return _hotSwapSeconds > 0 ? _hotSwapSeconds : 0;
        }

        /// <summary>
        /// Pending position in seconds, with 0 for NaN, non-positive values or a read error.
        /// </summary>
        private static double SafePlayerSeconds(Player pending)
        {
            try
            {
                var sec = TimeSpan.FromTicks(pending.CurTime).TotalSeconds;
                if (!double.IsNaN(sec) && sec > 0)
                {
                    return sec;
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// Frames shown by the pending player, or 0 when it has no video or reading throws.
        /// </summary>
        private static long SafeFramesDisplayed(Player pending)
        {
            try
            {
                return pending.Video?.FramesDisplayed ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private void SeekPendingToLive(Player pending, double lead)
        {
            // Seeks the pending player to the foreground position, adding the lead only while the
            // foreground plays: 120.0 s with lead 0.3 becomes 120300 ms. Nothing happens when the
            // foreground position is 0. The position before the seek is stored for the landed
            // check.
            var target = CurrentForegroundSeconds();
            if (target <= 0)
            {
                return;
            }

            if (_hotSwapWasPlaying)
            {
                target += lead;
            }

            _pendingSeekFromSeconds = SafePlayerSeconds(pending);

            var seekMs = (int)TimeSpan.FromSeconds(target).TotalMilliseconds;
            try
            {
                if (_pendingIsHls)
                {
                    pending.Seek(seekMs, false);
                }
                else
                {
                    pending.SeekAccurate(seekMs);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Promotes the pending player. It reads the old player's volume and mute, detaches and
        /// silences the old player, commits the preview host and attaches the foreground handlers
        /// to the new player. It then restores volume, mute, rate and play state, takes over the
        /// temp master and HLS audio data, retires the old player and publishes HotSwapReady. A
        /// stale token, or a pending player that already is the foreground, does nothing.
        /// </summary>
        private void SwapToPendingPlayer(int token)
        {
            if (token != _hotSwapToken || IsEnd)
            {
                return;
            }

            var newPlayer = _pendingPlayer;
            if (newPlayer is null || ReferenceEquals(newPlayer, MediaPlayer))
            {
                return;
            }

            // The token moves on at once, so any poll or callback still holding the old value
            // stops; the published token is the original one.
            _hotSwapToken++;
            StopHotSwapPollTimer();

            var old = MediaPlayer;
            var wasPlaying = _hotSwapWasPlaying;
            var volume = _pendingOldVolume;
            var mute = false;
            try
            {
                if (old is not null)
                {
                    // When they can be read, the old player's actual volume (clamped to 0..200)
                    // and mute override the values from the message.
                    volume = Math.Clamp(old.Audio.Volume, 0, 200);
                    mute = old.Audio.Mute;
                }
            }
            catch
            {
                // ignored
            }

            // Volume and mute events are ignored until the finally block.
            _ignoreVolumeEvents = true;
            try
            {
                try
                {
                    // The pending open handler is removed, so later opens on this player go
                    // through MediaPlayer_OpenCompleted instead.
                    newPlayer.OpenCompleted -= PendingPlayer_OpenCompleted;
                }
                catch
                {
                    // ignored
                }

                // The old player loses all foreground handlers and is muted at volume 0 before the
                // new one takes over, so no events or audio come from it.
                if (old is not null)
                {
                    try
                    {
                        old.PlaybackStopped -= MediaPlayer_PlaybackStopped;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        old.PropertyChanged -= MediaPlayer_PropertyChanged;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        old.OpenCompleted -= MediaPlayer_OpenCompleted;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        old.Audio.PropertyChanged -= Audio_PropertyChanged;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        old.Audio.Mute = true;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        old.Audio.Volume = 0;
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // 交换前恢复 pending 时钟，再提交预览宿主
                RestorePendingClock(newPlayer);
                // MediaPlayer changes before the host commit and before handlers are attached to
                // the new player.
                _pendingPlayer = null;
                MediaPlayer = newPlayer;
                try
                {
                    CommitPendingHotSwapHost?.Invoke();
                }
                catch
                {
                    // ignored
                }

                // These are the same four handlers that MediaPlayerLoad attaches.
                newPlayer.PlaybackStopped += MediaPlayer_PlaybackStopped;
                newPlayer.PropertyChanged += MediaPlayer_PropertyChanged;
                newPlayer.OpenCompleted += MediaPlayer_OpenCompleted;
                try
                {
                    newPlayer.Audio.PropertyChanged += Audio_PropertyChanged;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    newPlayer.Audio.Volume = volume;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    newPlayer.Audio.Mute = mute;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    newPlayer.Speed = _hotSwapSpeed;
                }
                catch
                {
                    // ignored
                }

                // Follows the foreground's play state from the message, not the pending player's
                // catch-up state.
                if (wasPlaying)
                {
                    try
                    {
                        newPlayer.Play();
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else
                {
                    try
                    {
                        newPlayer.Pause();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // The pending temp file becomes the current one. The previous current file is
                // deleted unless it is the same path, compared case-insensitively.
                if (!string.IsNullOrEmpty(_pendingHlsTempMasterPath))
                {
                    var previousTemp = _currentHlsTempMasterPath;
                    _currentHlsTempMasterPath = _pendingHlsTempMasterPath;
                    _pendingHlsTempMasterPath = null;
                    // 旧的临时 master 文件可立即清理
                    if (!string.IsNullOrEmpty(previousTemp)
                        && !string.Equals(previousTemp, _currentHlsTempMasterPath, StringComparison.OrdinalIgnoreCase))
                    {
                        HlsPlaybackUrlResolver.TryDeleteTempFile(previousTemp);
                    }
                }

                // HLS data from resolution replaces the foreground's only where present, and then
                // audio is activated for the new player.
                if (_pendingIsHls)
                {
                    if (_pendingHlsMasterAudios.Count > 0)
                    {
                        _hlsCachedMasterAudios = _pendingHlsMasterAudios;
                    }

                    if (!string.IsNullOrWhiteSpace(_pendingHlsSourceMasterUrl))
                    {
                        _hlsSourceMasterUrl = _pendingHlsSourceMasterUrl;
                    }

                    ActivateEmbeddedHlsAudioAfterHotSwap(newPlayer);
                }

                // When playing, Play is called now and checked several more times within the short
                // resume window.
                if (wasPlaying)
                {
                    EnsurePlayingAfterHotSwap(newPlayer);
                    ScheduleEnsurePlayingAfterHotSwap(newPlayer);
                }

                _pendingHlsMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
                _pendingHlsSourceMasterUrl = null;
                _pendingVariantAudioGroup = null;
                _pendingVariantCodecs = null;
                _pendingHotSwapPreferredAudio = null;

                // The old player is kept in _retiredPlayer and disposed after about 400 ms; a
                // later cleanup may dispose it sooner.
                if (old is not null && !ReferenceEquals(old, newPlayer))
                {
                    _retiredPlayer = old;
                    _ = DisposePlayerLater(old);
                }

                _ = RecycleRetiredHotSwapHostLater();

                // Starts the time timer only if the new player is already playing.
                StartTimeUpdateTimer();
            }
            finally
            {
                // Reset even if something above throws.
                _ignoreVolumeEvents = false;
            }

            // Published with the volume and mute the new player was given. A Buffering value of
            // 100.0f and the OpenCompleted video and stream notices follow, as after a normal
            // open.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
            {
                { "VlcMediaPlayer", "HotSwapReady" },
                { "HotSwapToken", token },
                { "PlayingPaused", wasPlaying },
                { "Volume", volume },
                { "Mute", mute }
            }));
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
            {
                { "VlcMediaPlayer", "Buffering" },
                { "Buffering", 100.0f }
            }));
            if (MediaPlayer is not null)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "FFMediaPlayer", "OpenCompleted" },
                    { "Video", MediaPlayer.Video }
                }));

                if (MediaPlayer.Audio is not null)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "FFMediaPlayer", "OpenCompleted" },
                        { "Streams", MediaPlayer.Audio.Streams }
                    }));
                }
            }
        }

        private static bool IsPendingVideoReady(Player pending)
        {
            // Ready once at least one frame has been displayed, or once the player is playing or
            // paused with a position above 0.3 s. Read errors count as not ready.
            try
            {
                if (pending.Video is not null && pending.Video.FramesDisplayed > 0)
                {
                    return true;
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                if (pending.IsPlaying || pending.Status == Status.Playing || pending.Status == Status.Paused)
                {
                    var sec = TimeSpan.FromTicks(pending.CurTime).TotalSeconds;
                    if (!double.IsNaN(sec) && sec > 0.3)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        private void AbortHotSwapInternal(bool disposePending, bool keepToken = false)
        {
            // Resets readiness, stops polling, bumps the token unless keepToken is set, cancels
            // queued resumes and clears the alignment state. With disposePending it also stops and
            // disposes the pending player, discards the preview host, deletes the pending temp
            // master and clears the pending HLS data.
            _pendingReadiness.Reset();
            StopHotSwapPollTimer();

            if (!keepToken)
            {
                _hotSwapToken++;
            }

            // 任何换流/中断都失效之前排队的续播；否则会把用户暂停抢回播放。
            CancelHotSwapAutoResume();

            ResetPendingHotSwapState();

            if (!disposePending)
            {
                return;
            }

            var pending = _pendingPlayer;
            _pendingPlayer = null;
            // The pending player is not disposed if it has already become the foreground player.
            if (pending is not null && !ReferenceEquals(pending, MediaPlayer))
            {
                try
                {
                    pending.OpenCompleted -= PendingPlayer_OpenCompleted;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    // Muted and stopped before disposal; each step swallows its own exception so
                    // the others still run.
                    pending.Audio.Mute = true;
                }
                catch
                {
                    // ignored
                }

                try
                {
                    pending.Stop();
                }
                catch
                {
                    // ignored
                }

                try
                {
                    pending.Dispose();
                }
                catch
                {
                    // ignored
                }
            }

            try
            {
                DiscardPendingHotSwapHost?.Invoke();
            }
            catch
            {
                // ignored
            }

            if (!string.IsNullOrEmpty(_pendingHlsTempMasterPath))
            {
                HlsPlaybackUrlResolver.TryDeleteTempFile(_pendingHlsTempMasterPath);
                _pendingHlsTempMasterPath = null;
            }

            _pendingHlsMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
            _pendingHlsSourceMasterUrl = null;
            _pendingVariantAudioGroup = null;
            _pendingVariantCodecs = null;
            _pendingHotSwapPreferredAudio = null;
        }

        private void ResetPendingHotSwapState()
        {
            // Returns all per-attempt alignment fields to their initial values.
            _pendingOpenedAt = null;
            _pendingLastSeekUtc = null;
            _pendingSeekCount = 0;
            _pendingSeekFromSeconds = 0;
            _pendingClockAdjusted = false;
            _pendingAlignStarted = null;
            _pendingRaised = false;
        }

        private async Task RecycleRetiredHotSwapHostLater()
        {
            // Waits about 800 ms, then asks the window to recycle the retired host on the UI
            // thread. All errors are swallowed.
            try
            {
                await Task.Delay(800).ConfigureAwait(false);
                await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        RecycleRetiredHotSwapHost?.Invoke();
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }
            catch
            {
                // ignored
            }
        }

        private async Task DisposePlayerLater(Player player)
        {
            // After about 400 ms, the retired player is claimed on the UI thread. If
            // _retiredPlayer no longer points at it, because a cleanup or a newer swap took over,
            // nothing more happens. Stop runs on the thread pool, and Dispose runs back on the UI
            // thread.
            try
            {
                await Task.Delay(400).ConfigureAwait(false);

                if (!await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(_retiredPlayer, player))
                    {
                        return false;
                    }

                    _retiredPlayer = null;
                    return true;
                }))
                {
                    return;
                }

                await Task.Run(() =>
                {
                    try
                    {
                        player.Stop();
                    }
                    catch
                    {
                        // ignored
                    }
                }).ConfigureAwait(false);

                await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        player.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }
            catch
            {
                // ignored
            }
        }

        private void PublishHotSwapFailed(int token, string reason)
        {
            // A null reason is sent as an empty string.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
            {
                { "VlcMediaPlayer", "HotSwapFailed" },
                { "HotSwapToken", token },
                { "Reason", reason ?? string.Empty }
            }));
        }

        private static int ReadHotSwapToken(Dictionary<string, object> dic)
        {
            // Missing, null or unconvertible tokens read as 0. Strings such as "7" and other
            // numeric types convert through Convert.ToInt32.
            if (!dic.TryGetValue("HotSwapToken", out var token) || token is null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(token, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        internal static int ReadHotSwapVolume(Dictionary<string, object> dic, int fallback)
        {
            // Reads Volume from the message and clamps it to 0..200, so 250 becomes 200. A
            // negative, missing or unconvertible value uses the fallback, which is also clamped,
            // and a negative fallback becomes 50.
            try
            {
                if (dic.TryGetValue("Volume", out var volumeObj) && volumeObj is not null)
                {
                    var volume = Convert.ToInt32(volumeObj, CultureInfo.InvariantCulture);
                    if (volume >= 0)
                    {
                        return Math.Clamp(volume, 0, 200);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return fallback < 0 ? 50 : Math.Clamp(fallback, 0, 200);
        }

        /// <summary>
        /// 中止当前播放链路：取消 HotSwap、停止接收消息并清理播放器资源。
        /// </summary>
        public void AbortPlayback()
        {
            // Order: drop the pending swap, stop receiving messages, release the player, then
            // remove the keyboard hook. Each step is isolated, so one failure does not skip the
            // rest.
            AbortHotSwapInternal(disposePending: true);

            try
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            }
            catch
            {
                // ignored
            }

            try
            {
                CleanupMediaPlayer();
            }
            catch
            {
                // ignored
            }

            try
            {
                Unsubscribe();
            }
            catch
            {
                // ignored
            }
        }
        
        /// <summary>
        /// 清理播放器资源 - 必须在窗口关闭前调用
        /// </summary>
        public void CleanupMediaPlayer()
        {
            // Bumping the request and marking the open handled invalidates delayed seeks and error
            // checks. The session and temp master of the current open are released before the
            // players.
            _playRequestSequence++;
            _hlsOpenResultHandled = true;
            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "CleanupMediaPlayer");
            _hlsDiagSessionId = null;
            CleanupHlsTempMasterIfAny();

            StopHotSwapPollTimer();
            AbortHotSwapInternal(disposePending: true);

            // A retired player is disposed now, and clearing the field makes any waiting
            // DisposePlayerLater skip it.
            var retired = _retiredPlayer;
            _retiredPlayer = null;
            if (retired is not null && !ReferenceEquals(retired, MediaPlayer))
            {
                try
                {
                    retired.Stop();
                }
                catch
                {
                    // ignored
                }

                try
                {
                    retired.Dispose();
                }
                catch
                {
                    // ignored
                }
            }

            if (MediaPlayer is null)
            {
                return;
            }

            try
            {
                // IsEnd is set before Stop, so the stop and status events that Stop raises return
                // early.
                IsEnd = true;

                // 停止计时器
                StopTimeUpdateTimer();

                try
                {
                    MediaPlayer.Stop();
                }
                catch (Exception ex)
                {
                    _ = ex.Source;
                }

                // 解绑事件处理器，避免内存泄漏
                try
                {
                    // Handlers are removed before Dispose.
                    MediaPlayer.PlaybackStopped -= MediaPlayer_PlaybackStopped;
                    MediaPlayer.PropertyChanged -= MediaPlayer_PropertyChanged;
                    MediaPlayer.OpenCompleted -= MediaPlayer_OpenCompleted;
                    if (MediaPlayer.Audio is not null)
                    {
                        MediaPlayer.Audio.PropertyChanged -= Audio_PropertyChanged;
                    }
                }
                catch (Exception ex)
                {
                    _ = ex.Source;
                }

                // 释放Flyleaf资源
                try
                {
                    MediaPlayer.Dispose();
                }
                catch (Exception ex)
                {
                    _ = ex.Source;
                }

                // Setting the property to null raises PropertyChanged for MediaPlayer; a later
                // Play creates a new player through MediaPlayerLoad.
                MediaPlayer = null;
            }
            catch (Exception ex)
            {
                _ = ex.Source;
            }
        }

        //注册全局键盘事件 - 重复订阅已有检查
        private void Subscribe()
        {
            // Hook.GlobalEvents installs a system-wide keyboard and mouse hook, so key presses are
            // seen even when the window lacks focus.
            if (m_GlobalHook is not null)
            {
                return;
            }

            m_GlobalHook = Hook.GlobalEvents();
            m_GlobalHook.KeyDownTxt += M_GlobalHook_KeyDownTxt;
        }
        //取消订阅
        private void Unsubscribe()
        {
            if (m_GlobalHook is null)
            {
                return;
            }

            // 移除事件
            m_GlobalHook.KeyDownTxt -= M_GlobalHook_KeyDownTxt;
            // 释放钩子
            m_GlobalHook.Dispose();
            // Clearing the field after disposal lets Subscribe install a new hook.
            m_GlobalHook = null;
        }

        //全局键盘事件
        private void M_GlobalHook_KeyDownTxt(object? sender, KeyDownTxtEventArgs? e)
        {
            // The Ctrl+Shift+W close is checked before the enable setting, so it works even with
            // shortcuts turned off.
            if (e is not null && TryHandleEmergencyClose(e))
            {
                return;
            }

            if (!App.GlobalVariable.SettingConstant.IsEnableKeys)
            {
                return;
            }

            // Global mode handles every key press. Otherwise keys are handled only when the player
            // window is in the foreground and focus is not in a text box, rich text box or
            // password box.
            if (App.GlobalVariable.SettingConstant.IsGlobalKeyboard)
            {
                // The hook reports a Windows virtual-key code, which is converted to a WPF Key.
                KeyHandle(KeyInterop.KeyFromVirtualKey(e!.KeyEvent.KeyValue));
            }
            else
            {
                if (!User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle))
                {
                    return;
                }

                var focusElement = Keyboard.FocusedElement;
                bool isInputControl = focusElement is TextBox 
                    || focusElement is RichTextBox 
                    || focusElement is PasswordBox;

                if (isInputControl)
                {
                    return;
                }

                KeyHandle(KeyInterop.KeyFromVirtualKey(e!.KeyEvent.KeyValue));
            }
        }

        private bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
        {
            try
            {
                var ev = e.KeyEvent;
                // Only Ctrl+Shift+W without Alt qualifies.
                if (!ev.Control || !ev.Shift || ev.Alt || ev.KeyCode != System.Windows.Forms.Keys.W)
                {
                    return false;
                }

                var foreground = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
                var topMost = User32Class.IsWindowTopMost(PlayerWindowHandle);
                // Outside global mode, the window must be in the foreground or topmost.
                if (!App.GlobalVariable.SettingConstant.IsGlobalKeyboard && !foreground && !topMost)
                {
                    return false;
                }

                // 先取消置顶，再通知窗口强制关闭
                User32Class.ClearWindowTopMost(PlayerWindowHandle);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.PlayerFFmpegWindow,
                    new Dictionary<string, object>() { { "ForceClose", null! } }));
                // Posts a close to the window after the ForceClose notice, and returns true so no
                // shortcut handling follows.
                User32Class.PostClose(PlayerWindowHandle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void KeyHandle(Key key)
        {
            try
            {
                if (MediaPlayer is null || IsEnd)
                {
                    return;
                }

                // Escape first leaves full screen; if the window is not full screen, it restores a
                // maximized window. In either case the key is consumed; otherwise it falls through
                // to shortcut matching.
                if (key == Key.Escape)
                {
                    switch (IsFullScreen)
                    {
                        case true:
                            {
                                IsFullScreen = false;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "IsFocusMode", false }, { "WindowState", WindowState.Normal } }));
                                return;
                            }
                        default:
                            {
                                if (WindowState == WindowState.Maximized)
                                {
                                    WindowState = WindowState.Normal;
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "IsFocusMode", false }, { "WindowState", WindowState.Normal } }));
                                    return;
                                }
                            }
                            break;
                    }
                }

                // Presses of a modifier key alone are ignored.
                if (key < Key.LeftShift || key > Key.RightAlt)
                {
                    var keys = new List<Key>();
                    // Held modifiers are added in a fixed Ctrl, Alt, Shift order as their Left
                    // variants, followed by the key itself, so Ctrl+Right gives [LeftCtrl, Right].
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        keys.Add(Key.LeftCtrl);
                    }

                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    {
                        keys.Add(Key.LeftAlt);
                    }

                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        keys.Add(Key.LeftShift);
                    }

                    keys.Add(key);

                    var shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;
                    if (shortcutKeys != null)
                    {
                        // The pressed list and each configured Keys list are compared as JSON
                        // text, so a shortcut matches only with the same keys in the same order. A
                        // missing title serializes to null and matches nothing.
                        var serializedKeys = JsonConvert.SerializeObject(keys);
                        if (serializedKeys != null)
                        {
                            if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                            {
                                CancelHotSwapAutoResume();
                                MediaPlayer?.TogglePlayPause();
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Up")?.Keys))
                            {
                                if (MediaPlayer is not null)
                                {
                                    // Volume changes by 10 per press, and the Volume handler
                                    // publishes the result.
                                    MediaPlayer.Audio.Volume += 10;
                                }
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Down")?.Keys))
                            {
                                if (MediaPlayer is not null)
                                {
                                    MediaPlayer.Audio.Volume -= 10;
                                }
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                            {
                                MediaPlayer?.SeekForward();
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                            {
                                MediaPlayer?.SeekBackward();
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                            {
                                IsFullScreen = true;
                            }
                            else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys))
                            {
                                IsFullScreen = false;
                            }

                            // IsFocusMode false is published for every non-modifier key, whether
                            // or not it matched a shortcut.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "IsFocusMode", false } }));
                        }
                    }
                }
            }
            catch { }
        }

        private void MediaPlayer_OpenCompleted(object? sender, OpenCompletedArgs e)
        {
            // Handled on the UI thread at Normal priority.
            Application.Current.Dispatcher.InvokeAsync(() => HandleMediaPlayerOpenCompleted(e), DispatcherPriority.Normal);
        }

        private void HandleMediaPlayerOpenCompleted(OpenCompletedArgs e)
        {
            // Skipped while embedded audio is being probed, or when this open's result was already
            // handled, which includes stale results that arrive before a new OpenAsync.
            if (_suppressOpenCompletedHandling || _hlsOpenResultHandled)
            {
                return; // 内嵌音轨探测/替换或已处理的打开结果
            }

            var openElapsed = DateTime.UtcNow - _openStartedAt;
            if (MediaPlayer is null || IsEnd)
            {
                FlyleafHlsDiagnostics.LogOpenCompletedSkipped(_hlsDiagSessionId, openElapsed, IsEnd, seconds);
                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted skipped (MediaPlayer null or IsEnd)");
                _hlsDiagSessionId = null;
                return;
            }

            try
            {
                FlyleafHlsDiagnostics.LogOpenCompleted(_hlsDiagSessionId, e, openElapsed, MediaPlayer, IsEnd);

                if (!e.Success)
                {
                    HandleHlsOpenFailure(e);
                    return;
                }

                _hlsOpenResultHandled = true;

                // The resume position is consumed once, so a later audio reopen does not seek
                // again.
                var position = seconds;
                seconds = 0;
                var seekMs = position > 0 ? (int)TimeSpan.FromSeconds(position).TotalMilliseconds : 0;

                // Playback starts first; HLS audio activation and the delayed resume seek follow.
                MediaPlayer.Play();

                if (_pendingIsHls)
                {
                    ScheduleInitialHlsAudioActivation();
                }

                if (seekMs > 0)
                {
                    ScheduleResumeSeek(position);
                }

                // Asks the window to take focus.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>() { { "Focus", null! } }));

                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted success");
                _hlsDiagSessionId = null;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", false }
                }));

                if (MediaPlayer is not null)
                {
                    // CurTime and Duration go out in seconds; the OpenCompleted notices carry the
                    // video object and the audio stream list.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "CurTime", TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds },
                        { "Duration", TimeSpan.FromTicks(MediaPlayer.Duration).TotalSeconds }
                    }));
                }

                if (MediaPlayer is not null)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                        { "FFMediaPlayer", "OpenCompleted" }, { "Video", MediaPlayer.Video }
                    }));

                    if (MediaPlayer.Audio is not null)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                            { "FFMediaPlayer", "OpenCompleted" },
                            { "Streams", MediaPlayer.Audio.Streams }
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception still clears buffering, so the UI does not stay in the loading
                // state.
                FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_COMPLETED_EXCEPTION", ex.ToString());
                FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "OpenCompleted exception");
                _hlsDiagSessionId = null;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", false }
                }));
            }
        }

        private void HandleHlsOpenFailure(OpenCompletedArgs? e)
        {
            // Does nothing once the open result has been handled.
            if (_hlsOpenResultHandled)
            {
                return;
            }

            // Collects the open error and the player's last error for the log, ends the diagnostic
            // session and drops the resume position and the temp master. It then confirms the
            // failure after the delay.
            var openError = e is not null ? FlyleafHlsDiagnostics.GetOpenCompletedErrorPublic(e) : null;
            var lastError = FlyleafHlsDiagnostics.GetPlayerLastErrorPublic(MediaPlayer);
            FlyleafHlsDiagnostics.Log(_hlsDiagSessionId, "OPEN_FAILED",
                "Error=" + (openError ?? "null") + ", LastError=" + (lastError ?? "null"));
            FlyleafHlsDiagnostics.EndSession(_hlsDiagSessionId, "Open failed");
            _hlsDiagSessionId = null;
            seconds = 0;
            CleanupHlsTempMasterIfAny();

            var playRequestId = _playRequestSequence;
            var openCallId = _openCallId;
            _ = PublishEncounteredErrorIfStillRelevantAsync(playRequestId, openCallId);
        }

        /// <summary>
        /// 延迟确认播放失败，并确保该回调仍来自当前播放请求。
        /// 快速切换资源时旧请求的失败回调不能弹出不属于当前片源的错误。
        /// </summary>
        private async Task PublishEncounteredErrorIfStillRelevantAsync(int playRequestId, int openCallId)
        {
            // After 200 ms the error is published only if all of these hold: the window is open, a
            // player exists, no newer request or open has started, the result is still unhandled,
            // suppression has ended, and the player is not actually playing. Publishing marks the
            // open handled and clears buffering first.
            await Task.Delay(PLAYBACK_ERROR_CONFIRM_MS);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsEnd || MediaPlayer is null)
                {
                    return;
                }

                if (playRequestId != _playRequestSequence || openCallId != _openCallId)
                {
                    return; // 已被快速切换顶掉的旧请求
                }

                if (_hlsOpenResultHandled || ShouldSuppressPlaybackError || IsMediaActivelyPlaying(MediaPlayer))
                {
                    return;
                }

                _hlsOpenResultHandled = true;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", false }
                }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                    { "VlcMediaPlayer", "EncounteredError" },
                    { "EncounteredError", null }
                }));
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 主清单打开后后台多次尝试激活默认音轨。
        /// </summary>
        private void ScheduleInitialHlsAudioActivation()
        {
            // Attempts run after waits of 0, 400, 1000 and 2000 ms, that is at about 0, 0.4, 1.4
            // and 3.4 s. They stop once audio opens or the activation flag is cleared.
            _ = Task.Run(async () =>
            {
                int[] delays = { 0, 400, 1000, 2000 };
                foreach (var delayMs in delays)
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs);
                    }

                    var activated = false;
                    await Application.Current!.Dispatcher.InvokeAsync(() =>
                    {
                        activated = ActivateHlsDefaultAudio();
                    });
                    if (activated || !_hlsNeedsInitialAudioActivation)
                    {
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// 启动后自动选中一条音频：先用首选外部主音轨，
        /// 失败时回退 Flyleaf 内嵌 AudioStream，再尝试缓存的主清单音轨。
        /// </summary>
        private bool ActivateHlsDefaultAudio()
        {
            // Runs only for a foreground HLS source while activation is still needed.
            if (MediaPlayer is null || IsEnd || !_pendingIsHls || !_hlsNeedsInitialAudioActivation)
            {
                return false;
            }

            var positionSeconds = TimeSpan.FromTicks(MediaPlayer.CurTime).TotalSeconds;
            var resumePlaying = MediaPlayer.IsPlaying || MediaPlayer.Status == Status.Playing;

            // 1) API / 清单内已知的外部主音轨
            if (_pendingPreferredHlsAudio is not null)
            {
                // The preferred spec is used once: it is matched against the cached master audios,
                // or its own URL is used, and it is cleared whether or not it opens.
                var uri = HlsPlaybackUrlResolver.FindMasterAudioUri(_hlsCachedMasterAudios, _pendingPreferredHlsAudio)
                          ?? _pendingPreferredHlsAudio.Url;
                _pendingPreferredHlsAudio = null;
                if (!string.IsNullOrWhiteSpace(uri) && TryOpenExternalAudioStream(uri, positionSeconds, resumePlaying))
                {
                    _hlsNeedsInitialAudioActivation = false;
                    return true;
                }
            }

            // 2) Flyleaf 内封音频
            var embedded = MediaPlayer.Audio?.Streams;
            // Next, the first embedded stream is opened by its StreamIndex.
            if (embedded is not null && embedded.Count > 0)
            {
                var first = embedded[0];
                if (TrySwitchEmbeddedAudioTrack(first.StreamIndex, null, positionSeconds, resumePlaying))
                {
                    _hlsNeedsInitialAudioActivation = false;
                    return true;
                }
            }

            // 3) 缓存的主清单音轨列表
            if (_hlsCachedMasterAudios.Count > 0)
            {
                // Last, each cached master audio with a URI is tried in order until one opens.
                foreach (var audio in _hlsCachedMasterAudios)
                {
                    if (string.IsNullOrWhiteSpace(audio.Uri))
                    {
                        continue;
                    }

                    if (TryOpenExternalAudioStream(audio.Uri, positionSeconds, resumePlaying))
                    {
                        _hlsNeedsInitialAudioActivation = false;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
