/*
 * Drives an mpv playback window from Prism event-aggregator messages: commands arrive as
 * KeyDictionary payloads, go to the current MpvClient, and client events come back through the UI
 * dispatcher to be republished to the player view model. The foreground client sits in _client
 * under _clientLock. PlayAsync loads media behind a one-slot semaphore, while DispatcherTimers
 * poll progress, resume-seek completion and external-audio alignment. Episode or channel switches
 * use a hot-swap path: a muted second client plays on a pre-created surface, catches up to the
 * foreground clock, then is promoted while the old client is disposed later. A load generation
 * counter and a hot-swap token let stale timers and callbacks see they are outdated and drop out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Gma.System.MouseKeyHook;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Helper.Mpv;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace DalroTia.ViewModels;

internal class PlayerMpvWindowViewModel : BindableBase
{
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Foreground client. It is read and replaced only under _clientLock, and every wired event
    /// handler checks IsCurrentClient, so events from a retired or pending client are ignored.
    /// </summary>
    private MpvClient? _client;
    private readonly object _clientLock = new();
    /// <summary>
    /// Capacity one, so overlapping Play messages run PlayAsync one after another; a second load
    /// waits until the first has loaded or failed.
    /// </summary>
    private readonly SemaphoreSlim _playGate = new(1, 1);
    private DispatcherTimer? _timeTimer;
    /// <summary>
    /// Starts at -1 so the first positive duration read by the time timer differs by more than 0.25
    /// and is always published.
    /// </summary>
    private double _lastDuration = -1;
    private bool _isEnd;
    /// <summary>
    /// Together with _lastPublishedAudioCount, this stops the same track list being republished. A
    /// later publish happens only when the audio track count grows.
    /// </summary>
    private bool _tracksPublished;
    private int _lastPublishedAudioCount;
    private string? _currentPlayPath;

    private string? _hlsSourceMasterUrl;
    private string? _hlsTempMasterPath;
    /// <summary>
    /// Bumped on every new load or swap. Scheduled track probes capture the value and return early
    /// once it has moved on.
    /// </summary>
    private int _trackProbeGeneration;
    private string? _hlsPlayFallbackUrl;
    private double _hlsPlayFallbackSeconds;
    private double _hlsPlayFallbackRate = 1;
    private bool _hlsPlayFallbackAttempted;
    /// <summary>
    /// Audio track id held back while a resume seek is running, and applied once the resume loop
    /// finishes.
    /// </summary>
    private int? _pendingSetAudioTrackId;

    /// <summary>重开源时恢复位置用；HLS 换音轨时保留（早关 Resume 会导致从头播）。</summary>
    private DispatcherTimer? _resumeSeekTimer;
    /// <summary>
    /// Resume target in seconds for the current load. Zero means no resume; negative start values
    /// are clamped to zero before they are stored here.
    /// </summary>
    private double _pendingStartSeconds;
    private int _resumeSeekAttempts;
    private DispatcherTimer? _externalAudioSeekTimer;
    private double _externalAudioSeekTarget;
    private bool _externalAudioSeekResumePlay;
    private int _externalAudioSeekAttempts;
    private bool _externalAudioWaitForPts;
    /// <summary>
    /// Attempt number at which the video position first matched but audio pts did not yet; -1 while
    /// no such wait is counting.
    /// </summary>
    private int _externalAudioReadySinceAttempt = -1;
    /// <summary>是否愿意开始/继续播放（init 后 pause 才松开）。</summary>
    private bool _userWantsPlay = true;

    /// <summary>进度就绪才清 Buffering</summary>
    private bool _bufferingCleared;
    /// <summary>
    /// Cache key for _hlsCachedMasterAudios. The cached list is reused only for the same master
    /// URL.
    /// </summary>
    private string? _hlsCachedMasterUrl;
    private IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack> _hlsCachedMasterAudios =
        Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
    private IKeyboardMouseEvents? _globalHook;
    private WindowState _windowState;
    /// <summary>
    /// Second client that renders to the pending surface during a hot swap. It becomes _client in
    /// SwapToPendingClient or is disposed in AbortHotSwapInternal.
    /// </summary>
    private MpvClient? _pendingClient;
    /// <summary>
    /// Identifies the current hot swap. Callbacks and poll ticks compare their captured token with
    /// this field, and any increment makes every earlier one stale.
    /// </summary>
    private int _hotSwapToken;
    private bool _hotSwapWasPlaying;
    private float _hotSwapSpeed = 1f;
    private bool _pendingFileLoaded;
    private DateTime? _pendingFileLoadedAt;
    private DateTime? _pendingPlayingSince;
    private DateTime? _pendingFirstReadyAt;
    private DateTime? _pendingLastSeekUtc;
    private int _pendingSeekCount;
    private double _pendingSeekFromSeconds;
    private bool _pendingClockAdjusted;
    private DateTime? _pendingAlignStarted;
    private bool _pendingRaised;
    private int _pendingOldVolume = 100;
    private bool _hotSwapIgnoreBuffering;
    private DispatcherTimer? _hotSwapPollTimer;
    private Action? _pendingErrorHandler;
    private Action? _pendingFileLoadedHandler;
    private MpvClient? _retiredClient;
    private string? _pendingPlayUrl;

    /// <summary>
    /// One shared static client for URL probes, with a 10-second timeout and automatic
    /// decompression for every scheme.
    /// </summary>
    private static readonly HttpClient _probeHttp = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public WindowState WindowState
    {
        get => _windowState;
        set => SetProperty(ref _windowState, value);
    }

    public bool IsEnd
    {
        get => _isEnd;
        set => SetProperty(ref _isEnd, value);
    }

    public IntPtr PlayerWindowHandle { get; set; }

    /// <summary>MPV 当前渲染面（换源前为旧面）。</summary>
    public IntPtr VideoHwnd { get; set; }

    /// <summary>由 View 绑定：预创建第二路渲染面。</summary>
    public Func<IntPtr>? CreatePendingVideoHwnd { get; set; }

    public Action? RaisePendingVideoHwnd { get; set; }

    public Action? CommitPendingVideoHwnd { get; set; }

    public Action? DiscardPendingVideoHwnd { get; set; }

    public Action? RecycleRetiredVideoHwnd { get; set; }

    /// <summary>
    /// Subscribes only to MessageSentEvent payloads keyed for this view model. Handlers run on the
    /// publisher's thread, and keepSubscriberReferenceAlive is false, so Prism holds only a weak
    /// reference; Closing and shutdown also unsubscribe explicitly.
    /// </summary>
    public PlayerMpvWindowViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
            false, msg => msg.Key.Equals(PrismManager.PlayerMpvWindowViewModel));
        StateSwitchCommand = new DelegateCommand<object>(OnStateSwitch);
    }

    public DelegateCommand<object> StateSwitchCommand { get; }

    /// <summary>
    /// Receives view lifecycle names as strings. Any other parameter type, or an unknown name, is
    /// ignored.
    /// </summary>
    private void OnStateSwitch(object p)
    {
        var s = p as string;
        if (s == null) return;
        switch (s)
        {
            // Hooks the keyboard and starts client creation without awaiting it. EnsureClientAsync
            // waits for VideoHwnd itself, so the surface does not have to exist yet.
            case "Loaded":
                SubscribeHooks();
                _ = EnsureClientAsync();
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow,
                    new Dictionary<string, object?> { { "CtrPlayerView", null } }));
                break;
            case "Unloaded":
                UnsubscribeHooks();
                break;
            // IsEnd is set first so that dispatcher callbacks arriving during teardown return
            // early. The hot swap and timers are stopped before ShutdownClient disposes the
            // clients.
            case "Closing":
                IsEnd = true;
                Mouse.OverrideCursor = null;
                UnsubscribeHooks();
                AbortHotSwapInternal(true);
                StopTimeTimer();
                StopExternalAudioSeekWait();
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow,
                    new Dictionary<string, object?> { { "Closing", null } }));
                ShutdownClient();
                break;
            case "StateChanged":
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                    new Dictionary<string, object?> { { "WindowState", WindowState } }));
                break;
        }
    }

    /// <summary>
    /// Payloads without a non-empty "MediaPlayer" command are dropped. Play and the hot-swap
    /// commands are handled before the client check because they may create or replace clients.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        var dic = message.Value;
        if (dic == null || !dic.ContainsKey("MediaPlayer")) return;
        var cmd = dic["MediaPlayer"]?.ToString();
        if (string.IsNullOrEmpty(cmd)) return;

        if (cmd.Equals("Play", StringComparison.Ordinal))
        {
            // Every piece of per-load state is reset before Uri is read, so a Play without a
            // string Uri still cancels any hot swap, timers and cached HLS audio, and then loads
            // nothing.
            AbortHotSwapInternal();
            IsEnd = false;
            _tracksPublished = false;
            _bufferingCleared = false;
            _resumeSeekAttempts = 0;
            _userWantsPlay = true;
            StopResumeSeekTimer();
            StopExternalAudioSeekWait();
            _externalAudioSeekResumePlay = false;
            _hlsPlayFallbackUrl = null;
            _hlsPlayFallbackAttempted = false;
            _pendingSetAudioTrackId = null;
            CleanupHlsTempMaster();
            _hlsCachedMasterAudios = Array.Empty<HlsPlaybackUrlResolver.MasterAudioTrack>();
            _hlsCachedMasterUrl = null;
            if (dic.GetValueOrDefault("Uri") is not string uri) return;

            // Seconds may be any convertible type, but rate must be a string. For example "1.5"
            // gives 1.5, while a missing or non-string value falls back to "1" and so to 1.
            double seconds = 0;
            if (dic.TryGetValue("seconds", out var sObj) && sObj != null)
                seconds = Convert.ToDouble(sObj, System.Globalization.CultureInfo.InvariantCulture);

            if (!double.TryParse(dic.GetValueOrDefault("rate") as string ?? "1",
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var rate))
                rate = 1;

            _pendingStartSeconds = seconds > 0 ? seconds : 0;
            _lastPublishedAudioCount = 0;
            _currentPlayPath = uri;
            // Remembering an http(s) source as the HLS master lets a later SwitchHlsAudio resolve
            // audio renditions against it without the master URL in the message.
            if (IsHttpUrl(uri))
                _hlsSourceMasterUrl = uri;
            _trackProbeGeneration++;

            // Buffering is raised before the load starts. TryClearBuffering or ForceClearBuffering
            // later replace it with 100f once progress is real.
            PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", true } });

            _ = PlayAsync(uri, seconds, rate);
            return;
        }

        if (cmd.Equals("HotSwapPlay", StringComparison.Ordinal))
        {
            _ = StartHotSwapAsync(dic);
            return;
        }
        if (cmd.Equals("HotSwapAbort", StringComparison.Ordinal))
        {
            AbortHotSwapInternal();
            return;
        }

        // The remaining commands need an existing client. A snapshot is taken under the lock and
        // used outside it, so a concurrent swap cannot change the reference mid-command.
        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null) return;

        try
        {
            switch (cmd)
            {
                case "Pause":
                    // An explicit bool sets pause directly. Otherwise the pause state is toggled
                    // and the user's intent is read back from the client. In both cases pausing
                    // cancels any pending resume after an external-audio wait.
                    if (dic.GetValueOrDefault("Pause") is bool pause)
                    {
                        _userWantsPlay = !pause;
                        if (pause)
                            _externalAudioSeekResumePlay = false;
                        client.SetPause(pause);
                    }
                    else
                    {
                        client.TogglePause();
                        _userWantsPlay = !client.IsPaused;
                        if (client.IsPaused)
                            _externalAudioSeekResumePlay = false;
                    }
                    break;
                case "Time":
                    HandleSeek(client, dic);
                    break;
                case "Mute":
                    if (dic.TryGetValue("Mute", out var muteObj) && muteObj is bool mute)
                        client.SetMute(mute);
                    else
                        client.ToggleMute();
                    break;
                case "Volume":
                    if (!dic.TryGetValue("Volume", out var vObj) || vObj == null) break;
                    client.SetVolume(Convert.ToInt32(vObj, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                // The delay is sent to mpv negated: a message value of 200 becomes -200.
                case "AudioDelay":
                    if (!dic.TryGetValue("AudioDelay", out var delayObj) || delayObj == null) break;
                    var delayMs = Convert.ToInt32(delayObj, System.Globalization.CultureInfo.InvariantCulture);
                    client.SetAudioDelay(-delayMs);
                    break;
                case "AddSlave":
                    if (dic.GetValueOrDefault("Uri") is not string audioUri) break;
                    BeginExternalAudioAttach(client, audioUri, null, null, null);
                    break;
                case "SetAudioTrack":
                    if (!dic.TryGetValue("ID", out var idObj) || idObj == null) break;
                    var id = Convert.ToInt32(idObj, System.Globalization.CultureInfo.InvariantCulture);
                    var onlyDiff = dic.TryGetValue("OnlyIfDifferent", out var od) && od is bool b && b;
                    // 重开资源的 resume 前不切换 aid，播完 resume 后再应用，避免画面回 0s
                    if (_resumeSeekTimer != null && _pendingStartSeconds > 0)
                    {
                        _pendingSetAudioTrackId = id;
                        break;
                    }
                    TryApplyAudioTrack(client, id, onlyDiff);
                    break;
                case "SwitchHlsAudio":
                    _ = SwitchHlsAudioAsync(dic);
                    break;
                case "AspectRatio":
                    dic.TryGetValue("AspectRatio", out var arObj);
                    client.SetAspectRatio(arObj as string);
                    break;
                case "EnableHardwareDecoding":
                    if (!dic.TryGetValue("EnableHardwareDecoding", out var hwObj) || hwObj is not bool hw) break;
                    client.SetHardwareDecoding(hw);
                    break;
                case "Brightness":
                    if (!dic.TryGetValue("Brightness", out var brObj) || brObj == null) break;
                    client.SetBrightness(Convert.ToSingle(brObj, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "CropGeometry":
                    dic.TryGetValue("CropGeometry", out var cropObj);
                    client.SetCrop(cropObj as string);
                    break;
                case "NetworkCaching":
                    if (!dic.TryGetValue("NetworkCaching", out var ncObj) || ncObj == null) break;
                    client.SetNetworkCaching(Convert.ToUInt32(ncObj, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "SetChannel":
                    if (dic.TryGetValue("SetChannel", out var ch) && ch != null)
                        client.SetChannelMode(ch.ToString() ?? "Stereo");
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[PlayerMpvWindowViewModel] {cmd}", "Player", ex);
        }
    }

    /// <summary>
    /// With an external audio track selected, the client is paused and Buffering raised before
    /// seeking. The wait timer then unpauses once video has landed near the target. Play intent is
    /// captured only when no wait timer is running, so a burst of seeks keeps the intent from
    /// before the first one rather than the pause it imposed.
    /// </summary>
    private void HandleSeek(MpvClient client, Dictionary<string, object?> dic)
    {
        var target = ResolveSeekTargetSeconds(client, dic);
        if (!target.HasValue) return;
        var seconds = Math.Max(0, target.Value);

        var hasExtAudio = false;
        try
        {
            hasExtAudio = client.HasSelectedExternalAudio();
        }
        catch { }

        if (hasExtAudio)
        {
            if (_externalAudioSeekTimer == null)
                _externalAudioSeekResumePlay = _userWantsPlay;
            try
            {
                client.SetPause(true);
            }
            catch { }

            _bufferingCleared = false;
            PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", true } });
        }

        // A Percent seek is done by mpv itself. The target computed from duration is used only by
        // the external-audio wait.
        if (dic.GetValueOrDefault("Percent") is double pct)
            client.SeekPercent(pct);
        else
            client.SeekAbsolute(seconds);

        if (hasExtAudio)
            StartExternalAudioSeekWait(seconds, waitForAudioPts: false);
    }

    /// <summary>
    /// Precedence runs from Time (TimeSpan, long, double or int, in that order) to Percent, Forward
    /// and Backward. For example, Percent 0.25 with a 200 s duration gives 50; a Percent of 1.5 is
    /// clamped to 1. Forward adds 10 s, and Backward floors at zero, so a position of 4 gives 0.
    /// </summary>
    private static double? ResolveSeekTargetSeconds(MpvClient client, Dictionary<string, object?> dic)
    {
        if (dic.GetValueOrDefault("Time") is TimeSpan ts)
            return ts.TotalSeconds;
        if (dic.GetValueOrDefault("Time") is long longSeconds)
            return longSeconds;
        if (dic.GetValueOrDefault("Time") is double doubleSeconds)
            return doubleSeconds;
        if (dic.GetValueOrDefault("Time") is int intSeconds)
            return intSeconds;
        if (dic.GetValueOrDefault("Percent") is double pctOnly)
        {
            var dur = client.DurationSeconds;
            return dur > 0 ? dur * Math.Clamp(pctOnly, 0, 1) : 0;
        }
        if (dic.ContainsKey("Forward"))
        {
            var cur = client.PositionSeconds;
            if (double.IsNaN(cur) || cur < 0) cur = 0;
            return cur + 10;
        }
        if (dic.ContainsKey("Backward"))
        {
            var cur = client.PositionSeconds;
            if (double.IsNaN(cur) || cur < 0) cur = 0;
            return Math.Max(0, cur - 10);
        }
        return null;
    }

    /// <summary>
    /// Only the previous timer is torn down (clearTimerOnly), so the resume intent the caller
    /// captured just before survives. Ticks come every 200 ms.
    /// </summary>
    private void StartExternalAudioSeekWait(double targetSeconds, bool waitForAudioPts)
    {
        StopExternalAudioSeekWait(clearTimerOnly: true);
        _externalAudioSeekTarget = targetSeconds;
        _externalAudioSeekAttempts = 0;
        _externalAudioWaitForPts = waitForAudioPts;
        _externalAudioReadySinceAttempt = -1;
        _externalAudioSeekTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _externalAudioSeekTimer.Tick += ExternalAudioSeekTimer_Tick;
        _externalAudioSeekTimer.Start();
    }

    /// <summary>
    /// A full stop also forgets the resume intent and the pts wait, which is why the Play, Closing
    /// and abort paths call it without arguments.
    /// </summary>
    private void StopExternalAudioSeekWait(bool clearTimerOnly = false)
    {
        if (_externalAudioSeekTimer == null)
            return;
        try
        {
            _externalAudioSeekTimer.Stop();
            _externalAudioSeekTimer.Tick -= ExternalAudioSeekTimer_Tick;
        }
        catch { }
        _externalAudioSeekTimer = null;
        if (!clearTimerOnly)
        {
            _externalAudioSeekResumePlay = false;
            _externalAudioWaitForPts = false;
            _externalAudioReadySinceAttempt = -1;
        }
    }

    /// <summary>
    /// The first tick never counts as ready because attempts must reach 2. The wait ends when the
    /// check passes, or after 60 ticks (about 12 s) when waiting for audio pts, or after 25 ticks
    /// (about 5 s) otherwise. In either case playback resumes if that was intended, and Buffering
    /// is force-cleared.
    /// </summary>
    private void ExternalAudioSeekTimer_Tick(object? sender, EventArgs e)
    {
        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null || IsEnd)
        {
            StopExternalAudioSeekWait();
            return;
        }

        _externalAudioSeekAttempts++;
        var maxAttempts = _externalAudioWaitForPts ? 60 : 25;
        var ready = false;
        try
        {
            ready = _externalAudioSeekAttempts >= 2
                && IsExternalAudioAttachReady(client, _externalAudioSeekTarget, _externalAudioWaitForPts);
        }
        catch { }

        if (!ready && _externalAudioSeekAttempts < maxAttempts)
            return;

        var resume = _externalAudioSeekResumePlay;
        StopExternalAudioSeekWait();
        try
        {
            if (resume && !IsEnd)
                client.SetPause(false);
        }
        catch { }

        ForceClearBuffering();
    }

    /// <summary>
    /// 外置音轨 add 后须等 audio pts 与画面对齐，再松开 pause。
    /// </summary>
    private bool IsExternalAudioAttachReady(MpvClient client, double targetSeconds, bool waitForAudioPts)
    {
        // Video is on target when the target is under 2 s or the position is within 5 s of it; for
        // example, target 120 with position 117 passes. Audio pts counts as aligned when it is
        // within 3 s of the video or the target, except for a value at or below 0.25 when the
        // target is past 2 s.
        if (client.IsSeeking)
            return false;

        var videoPos = client.PositionSeconds;
        if (double.IsNaN(videoPos))
            return false;

        var seekOk = targetSeconds < 2 || Math.Abs(videoPos - targetSeconds) <= 5;
        if (!seekOk)
        {
            _externalAudioReadySinceAttempt = -1;
            return false;
        }

        if (!waitForAudioPts)
            return true;

        if (!client.HasSelectedExternalAudio())
        {
            _externalAudioReadySinceAttempt = -1;
            return false;
        }

        var audioPos = client.AudioPtsSeconds;
        if (!double.IsNaN(audioPos)
            && !(targetSeconds > 2 && audioPos <= 0.25)
            && (Math.Abs(audioPos - videoPos) <= 3 || Math.Abs(audioPos - targetSeconds) <= 3))
            return true;

        // Grace period: once video is on target, six further ticks (about 1.2 s at 200 ms) without
        // aligned audio are accepted as ready anyway. A drift or a missing external track restarts
        // the count.
        if (_externalAudioReadySinceAttempt < 0)
            _externalAudioReadySinceAttempt = _externalAudioSeekAttempts;
        return _externalAudioSeekAttempts - _externalAudioReadySinceAttempt >= 6;
    }

    /// <summary>
    /// Unlike TryClearBuffering, this skips every readiness check and reports 100f at once.
    /// </summary>
    private void ForceClearBuffering()
    {
        _bufferingCleared = true;
        PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", 100f } });
    }

    /// <summary>
    /// 外置音轨须等 audio pts 与画面对齐后才 unpause。
    /// </summary>
    private void BeginExternalAudioAttach(MpvClient client, string url, string? title, string? lang, string? qualityToken)
    {
        // The position is captured before pausing so the stream can be sought back to it after the
        // audio change. An already-attached track matching the URL and quality token is reselected
        // instead of being added a second time.
        double resume = 0;
        try
        {
            resume = client.PositionSeconds;
            if (double.IsNaN(resume) || resume < 0)
                resume = 0;
        }
        catch { }

        if (_externalAudioSeekTimer == null)
            _externalAudioSeekResumePlay = _userWantsPlay;
        try
        {
            client.SetPause(true);
        }
        catch { }

        _bufferingCleared = false;
        PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", true } });

        try
        {
            var existingId = client.FindExternalAudioId(url, qualityToken);
            if (existingId.HasValue)
                client.SetAudioTrack(existingId.Value);
            else
                client.AddAudio(url, title, lang);

            // A position of 0, including NaN or a negative reading, skips the seek, and the wait
            // then treats a target under 2 s as already on target.
            if (resume > 0)
                client.SeekAbsolute(resume);
        }
        catch (Exception)
        {
            // When the switch fails, no wait timer starts. Buffering is cleared here, and playback
            // resumes directly if the user wanted to play.
            ForceClearBuffering();
            if (_externalAudioSeekResumePlay)
            {
                try
                {
                    client.SetPause(false);
                }
                catch { }
            }
            return;
        }

        StartExternalAudioSeekWait(resume, waitForAudioPts: true);
    }

    /// <summary>
    /// A cache hit needs the same URL (ignoring case) and a non-empty list, so empty parse results
    /// are fetched again next time. After ConfigureAwait(false) the cache fields may be written
    /// from a thread-pool thread.
    /// </summary>
    private async Task<IReadOnlyList<HlsPlaybackUrlResolver.MasterAudioTrack>> GetCachedMasterAudiosAsync(
        string masterUrl)
    {
        if (!string.IsNullOrWhiteSpace(_hlsCachedMasterUrl)
            && string.Equals(_hlsCachedMasterUrl, masterUrl, StringComparison.OrdinalIgnoreCase)
            && _hlsCachedMasterAudios.Count > 0)
            return _hlsCachedMasterAudios;

        var list = await HlsPlaybackUrlResolver.ParseMasterAudiosAsync(masterUrl)
            .ConfigureAwait(false);
        _hlsCachedMasterAudios = list;
        _hlsCachedMasterUrl = masterUrl;
        return list;
    }

    /// <summary>
    /// Runs under _playGate from client creation through Load. If no client can be created, or the
    /// window has ended, it returns and the gate is released in finally.
    /// </summary>
    private async Task PlayAsync(string path, double startSeconds, double rate)
    {
        await _playGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureClientAsync().ConfigureAwait(false);
            MpvClient? client;
            lock (_clientLock)
                client = _client;
            if (client == null || IsEnd) return;

            var playPath = path;
            // For http(s) sources the master's audio renditions are parsed up front to warm the
            // cache for later audio switches. Any failure is swallowed so playback still loads the
            // original path.
            if (IsHttpUrl(path))
            {
                _hlsSourceMasterUrl = path;
                try
                {
                    var masters = await HlsPlaybackUrlResolver.ParseMasterAudiosAsync(path).ConfigureAwait(false);
                    if (masters.Count > 0)
                    {
                        _hlsCachedMasterAudios = masters;
                        _hlsCachedMasterUrl = path;
                    }

                    HlsPlaybackUrlResolver.PickPreferredAudioByLanguagePriority(
                        masters, HlsAudioTrackMatcher.GetPlaybackAudioLanguagePriority());
                }
                catch (Exception)
                {
                }
            }

            var loadPath = playPath;
            // Load and the timers run on the UI dispatcher because DispatcherTimer ticks on the
            // thread that created it. The start offset goes both to Load and to the resume loop,
            // which keeps seeking until the position gets there.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    client.Load(loadPath, startSeconds > 0 ? startSeconds : null, rate);
                    _currentPlayPath = loadPath;
                    StartTimeTimer();
                    if (startSeconds > 0)
                        StartResumeSeekLoop(startSeconds);
                }
                catch (Exception)
                {
                    PublishPlayer("EncounteredError",
                        new Dictionary<string, object?> { { "EncounteredError", null } });
                }
            });
        }
        finally
        {
            _playGate.Release();
        }
    }

    /// <summary>
    /// Master URL precedence is the message's HlsMasterUrl, then the remembered source master, then
    /// the current path if it is http(s). A preferred spec is built only when PreferredHlsAudioUrl
    /// is given, and an unconvertible map index becomes 0.
    /// </summary>
    private async Task SwitchHlsAudioAsync(Dictionary<string, object?> dic)
    {
        if (IsEnd) return;

        var masterUrl = dic.GetValueOrDefault("HlsMasterUrl") as string
            ?? _hlsSourceMasterUrl
            ?? (IsHttpUrl(_currentPlayPath) ? _currentPlayPath : null);
        if (string.IsNullOrWhiteSpace(masterUrl)) return;

        HlsPlaybackUrlResolver.PreferredAudioSpec? preferred = null;
        var prefUrl = dic.GetValueOrDefault("PreferredHlsAudioUrl") as string;
        if (!string.IsNullOrWhiteSpace(prefUrl))
        {
            dic.TryGetValue("PreferredHlsAudioMap", out var mapObj);
            var map = 0;
            if (mapObj != null)
                try
                {
                    map = Convert.ToInt32(mapObj, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { }

            preferred = new HlsPlaybackUrlResolver.PreferredAudioSpec
            {
                Url = prefUrl,
                Map = map,
                Name = dic.GetValueOrDefault("PreferredHlsAudioName") as string
            };
        }

        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null || IsEnd) return;

        var preferredAudioUrl = preferred?.Url;
        var preferredLang = dic.GetValueOrDefault("PreferredHlsAudioLang") as string;

        // 先尝试内置音轨切换，失败再走外置 add audio
        if (!IsExternalHlsAudioRequest(preferred, preferredAudioUrl))
        {
            var switchedBuiltin = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                lock (_clientLock)
                    client = _client;
                if (client == null || IsEnd) return;
                switchedBuiltin = TrySwitchBuiltinHlsAudio(client, preferred, preferredLang, preferredAudioUrl);
            });
            if (switchedBuiltin)
                return;
        }

        // Past this point only an external http(s) audio URL can be attached. Without one the
        // request ends with the current audio unchanged.
        if (string.IsNullOrWhiteSpace(preferredAudioUrl) || !IsHttpUrl(preferredAudioUrl))
            return;

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // 外置 audio 常卡住解码并冲掉 resume seek；不先 seek，由 ExternalAudioSeekWait 校准音画。
            if (_externalAudioSeekTimer == null)
                _externalAudioSeekResumePlay = _userWantsPlay;
            try
            {
                client.SetPause(true);
            }
            catch { }

            _bufferingCleared = false;
            PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", true } });
        });

        // The URL is resolved against the master's renditions: first by the preferred spec, then
        // by a URI containing "<token>.m3u8", then by any URI containing the token. For example,
        // token "aac_128" matches ".../aac_128.m3u8". If every match fails, the preferred URL is
        // used as given.
        var finalUrl = preferredAudioUrl;
        var token = ExtractQualityToken(preferredAudioUrl);
        try
        {
            var masters = await GetCachedMasterAudiosAsync(masterUrl).ConfigureAwait(false);
            var resolved = HlsPlaybackUrlResolver.FindMasterAudioUri(masters, preferred);
            if (string.IsNullOrEmpty(resolved) && !string.IsNullOrEmpty(token))
                resolved = masters.FirstOrDefault(a =>
                               a.Uri.Contains($"{token}.m3u8", StringComparison.OrdinalIgnoreCase))?.Uri
                           ?? masters.FirstOrDefault(a =>
                               a.Uri.Contains(token, StringComparison.OrdinalIgnoreCase))?.Uri;
            if (!string.IsNullOrEmpty(resolved))
                finalUrl = resolved;
        }
        catch (Exception)
        {
        }

        // The probe is fire-and-forget and runs beside the attach. Its result is never awaited or
        // read.
        _ = ProbeUrlAsync("AudioAdd", finalUrl);
        var urlToAdd = finalUrl;
        var title = preferred?.Name;
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            lock (_clientLock)
                client = _client;
            if (client == null || IsEnd) return;

            BeginExternalAudioAttach(client, urlToAdd, title, preferredLang, token);
        });
    }

    /// <summary>
    /// Treats the request as external when either URL, or the quality token taken from the first
    /// non-null one, mentions eac3 or ec3; the URLs are also checked for atmos. Such requests skip
    /// the built-in switch.
    /// </summary>
    private static bool IsExternalHlsAudioRequest(HlsPlaybackUrlResolver.PreferredAudioSpec? preferred, string? url)
    {
        var hint = (url ?? "") + " " + (preferred?.Url ?? "");
        var token = ExtractQualityToken(url ?? preferred?.Url ?? "");
        return hint.Contains("eac3", StringComparison.OrdinalIgnoreCase)
            || hint.Contains("ec3", StringComparison.OrdinalIgnoreCase)
            || hint.Contains("atmos", StringComparison.OrdinalIgnoreCase)
            || token.Contains("eac3", StringComparison.OrdinalIgnoreCase)
            || token.Contains("ec3", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Candidates are embedded audio tracks with at most two channels and a non-surround codec. The
    /// pick order is quality token (skipped for eac3, ac3 or dts tokens), then track title against
    /// the preferred name, then language. Returning false sends the caller on to external attach.
    /// </summary>
    private static bool TrySwitchBuiltinHlsAudio(
        MpvClient client,
        HlsPlaybackUrlResolver.PreferredAudioSpec? preferred,
        string? preferredLang,
        string? preferredAudioUrl)
    {
        var tracks = client.GetTracks()
            .Where(t => t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase) && !t.IsExternal
                        && t.Channels <= 2 && !IsSurroundCodec(t.Codec))
            .ToList();
        if (tracks.Count == 0)
            return false;

        var token = string.IsNullOrWhiteSpace(preferredAudioUrl)
            ? string.Empty
            : ExtractQualityToken(preferredAudioUrl);

        PlayerTrackInfo? pick = null;
        if (!string.IsNullOrEmpty(token)
            && !token.Contains("eac3", StringComparison.OrdinalIgnoreCase)
            && !token.Contains("ac3", StringComparison.OrdinalIgnoreCase)
            && !token.Contains("dts", StringComparison.OrdinalIgnoreCase))
        {
            pick = tracks.FirstOrDefault(t =>
                t.Title?.Contains(token, StringComparison.OrdinalIgnoreCase) == true
                || t.ExternalUrl?.Contains(token, StringComparison.OrdinalIgnoreCase) == true
                || (token.Contains("aac", StringComparison.OrdinalIgnoreCase)
                    && t.Codec?.Contains("aac", StringComparison.OrdinalIgnoreCase) == true));
        }

        if (pick == null && !string.IsNullOrWhiteSpace(preferred?.Name))
        {
            pick = tracks.FirstOrDefault(t =>
                string.Equals(t.Title, preferred.Name, StringComparison.OrdinalIgnoreCase)
                || t.Title?.Contains(preferred.Name, StringComparison.OrdinalIgnoreCase) == true);
        }

        if (pick == null && !string.IsNullOrWhiteSpace(preferredLang))
        {
            pick = tracks.FirstOrDefault(t => HlsLangEquals(t.Language, preferredLang));
        }

        if (pick == null)
            return false;

        try
        {
            client.SetAudioTrack(pick.Id);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsSurroundCodec(string? codec)
    {
        if (string.IsNullOrWhiteSpace(codec))
            return false;
        var c = codec.ToLowerInvariant();
        return c.Contains("eac3") || c.Contains("ec3") || c.Contains("ac3")
               || c.Contains("dts") || c.Contains("truehd") || c.Contains("atmos");
    }

    /// <summary>
    /// Null becomes "und". Prefix matching needs two or more characters on both sides, so "en"
    /// equals "eng" but "e" does not.
    /// </summary>
    private static bool HlsLangEquals(string? left, string? right)
    {
        var a = (left ?? "und").Trim().ToLowerInvariant();
        var b = (right ?? "und").Trim().ToLowerInvariant();
        if (a == b)
            return true;
        return a.Length >= 2 && b.Length >= 2 && (a.StartsWith(b) || b.StartsWith(a));
    }

    /// <summary>
    /// One-shot retry on playback error. It is marked attempted and its URL cleared before loading,
    /// so a second error falls through to EncounteredError. Track, buffering and generation state
    /// are reset just as Play does.
    /// </summary>
    private bool TryFallbackToOriginalHlsMaster()
    {
        if (_hlsPlayFallbackAttempted || string.IsNullOrWhiteSpace(_hlsPlayFallbackUrl)
            || !IsHttpUrl(_hlsPlayFallbackUrl))
            return false;

        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null || IsEnd)
            return false;

        var url = _hlsPlayFallbackUrl!;
        var sec = _hlsPlayFallbackSeconds;
        var rate = _hlsPlayFallbackRate;
        _hlsPlayFallbackAttempted = true;
        _hlsPlayFallbackUrl = null;
        CleanupHlsTempMaster();

        _tracksPublished = false;
        _lastPublishedAudioCount = 0;
        _bufferingCleared = false;
        _trackProbeGeneration++;
        _pendingStartSeconds = sec;

        _currentPlayPath = url;
        _hlsSourceMasterUrl = url;
        try
        {
            client.Load(url, sec > 0 ? sec : null, rate);
            if (sec > 0)
                StartResumeSeekLoop(sec);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void CleanupHlsTempMaster()
    {
        HlsPlaybackUrlResolver.TryDeleteTempFile(_hlsTempMasterPath);
        _hlsTempMasterPath = null;
    }

    /// <summary>
    /// Returns the unescaped quality query value, for example "aac%5F128" becomes "aac_128", or an
    /// empty string when there is none.
    /// </summary>
    private static string ExtractQualityToken(string url)
    {
        var m = Regex.Match(url, @"[?&]quality=([^&]+)", RegexOptions.IgnoreCase);
        return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : string.Empty;
    }

    /// <summary>
    /// Sends a GET that completes at the headers, reads at most 256 bytes into a discarded buffer,
    /// and swallows every failure, including the 10-second timeout.
    /// </summary>
    private static async Task ProbeUrlAsync(string tag, string url)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await _probeHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var buf = new byte[256];
                await stream.ReadAsync(buf).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool IsHttpUrl(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>由视图补一次创建 MPV 客户端。</summary>
    public void EnsureClientFromView() => _ = EnsureClientAsync();

    /// <summary>早退全屏时立即停 MPV，不创建 HwndHost 客户端。</summary>
    public void AbortPlayback()
    {
        IsEnd = true;
        AbortHotSwapInternal(disposePending: true, keepToken: false);
        StopResumeSeekTimer();
        StopExternalAudioSeekWait();
        StopTimeTimer();
        UnsubscribeHooks();
        try
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        }
        catch { }

        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null) return;
        try
        {
            client.Stop();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[PlayerMpvWindowViewModel] AbortPlayback Stop: {ex.Message}", "Player", ex);
        }

        try
        {
            client.SetPause(true);
        }
        catch { }

        AppLogger.Info("[PlayerMpvWindowViewModel] AbortPlayback done", "Player");
    }

    /// <summary>视图卸载后禁止继续起客户端。</summary>
    public void ShutdownClient()
    {
        StopResumeSeekTimer();
        StopExternalAudioSeekWait();
        StopTimeTimer();
        AbortHotSwapInternal(disposePending: true, keepToken: false);
        IsEnd = true;
        try
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        }
        catch { }

        // Both references are swapped out under the lock and disposed outside it, so a repeat call
        // finds them null and disposes nothing.
        MpvClient? client;
        MpvClient? retired;
        lock (_clientLock)
        {
            client = _client;
            _client = null;
            retired = _retiredClient;
            _retiredClient = null;
        }

        DisposeMpvClientSafe(client);
        DisposeMpvClientSafe(retired);
        CleanupHlsTempMaster();
    }

    private static void DisposeMpvClientSafe(MpvClient? client)
    {
        if (client == null)
            return;
        try
        {
            client.Dispose();
            AppLogger.Info("[PlayerMpvWindowViewModel] ShutdownClient disposed", "Player");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[PlayerMpvWindowViewModel] ShutdownClient: {ex.Message}", "Player", ex);
        }
    }

    /// <summary>
    /// Waits up to 40 × 50 ms (2 s) for the view to supply VideoHwnd. The null check is repeated
    /// under the lock on the dispatcher because Loaded and PlayAsync can both call this. If the
    /// handle is still zero, no client is made and PlayAsync returns without loading.
    /// </summary>
    private async Task EnsureClientAsync()
    {
        lock (_clientLock)
        {
            if (_client != null) return;
        }

        for (var i = 0; i < 40 && VideoHwnd == IntPtr.Zero; i++)
            await Task.Delay(50).ConfigureAwait(false);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            lock (_clientLock)
            {
                if (_client != null) return;
                if (VideoHwnd == IntPtr.Zero) return;
                try
                {
                    var client = new MpvClient(VideoHwnd, null);
                    WireClientEvents(client);
                    _client = client;
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"[PlayerMpvWindowViewModel] MpvClient create failed: {ex.Message}", "Player", ex);
                    PublishPlayer("EncounteredError",
                        new Dictionary<string, object?> { { "EncounteredError", null } });
                }
            }
        });
    }

    /// <summary>
    /// Every handler marshals to the UI thread and drops the event once playback has ended or the
    /// client is no longer the foreground one. This is what keeps retired and pending clients from
    /// publishing.
    /// </summary>
    private void WireClientEvents(MpvClient client)
    {
        client.PlaybackRestarted += () => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.PlayerMpvWindow,
                new Dictionary<string, object?> { { "PlaybackRestarted", true } }));
        });
        // Opening a file successfully clears any remaining HLS fallback, and mpv's start option is
        // reset to none once the file is open. After that, the play state is published, and the
        // track probes and a buffering check begin.
        client.FileLoaded += () => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            _hlsPlayFallbackUrl = null;
            _hlsPlayFallbackAttempted = false;
            try
            {
                client.SetProperty("start", "none");
            }
            catch { }

            PublishPlayer("PlayingPaused", new Dictionary<string, object?> { { "PlayingPaused", !client.IsPaused } });
            TryPublishTracksOnce(client);
            TryClearBuffering(client);
        });
        client.TrackListChanged += () => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            ScheduleTrackPublish(client, _trackProbeGeneration, 0);
        });
        client.EndReached += () => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            IsEnd = true;
            StopResumeSeekTimer();
            PublishPlayer("EndReached", new Dictionary<string, object?> { { "EndReached", null } });
        });
        client.EncounteredError += () => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            // A successful fallback reload hides the error from the player view model.
            if (TryFallbackToOriginalHlsMaster())
                return;
            StopResumeSeekTimer();
            PublishPlayer("EncounteredError", new Dictionary<string, object?> { { "EncounteredError", null } });
        });
        client.PauseChanged += paused => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            PublishPlayer("PlayingPaused", new Dictionary<string, object?> { { "PlayingPaused", !paused } });
        });
        client.PausedForCacheChanged += caching => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            // During the 2.5 s after a hot swap, cache stalls are not reported, so the freshly
            // promoted client does not flash Buffering.
            if (_hotSwapIgnoreBuffering && caching)
                return;
            if (caching)
            {
                _bufferingCleared = false;
                PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", true } });
            }
            else
            {
                TryClearBuffering(client);
            }
        });
        client.MuteChanged += muted => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            PublishPlayer("MutedUnmuted", new Dictionary<string, object?> { { "MutedUnmuted", muted } });
        });
        client.VolumeChanged += vol => Dispatch(() =>
        {
            if (IsEnd || !IsCurrentClient(client)) return;
            if (vol < 0) return;
            PublishPlayer("VolumeChanged",
                new Dictionary<string, object?> { { "VolumeChanged", (int)Math.Round(vol) } });
        });
        client.LogMessage += msg => { };
    }

    private bool IsCurrentClient(MpvClient client)
    {
        lock (_clientLock)
            return ReferenceEquals(_client, client);
    }

    /// <summary>
    /// Polls every 500 ms, giving up after 40 attempts (about 20 s). While this timer is alive,
    /// SetAudioTrack is deferred and TryClearBuffering keeps Buffering up.
    /// </summary>
    private void StartResumeSeekLoop(double startSeconds)
    {
        StopResumeSeekTimer();
        _pendingStartSeconds = startSeconds;
        _resumeSeekAttempts = 0;
        _resumeSeekTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _resumeSeekTimer.Tick += ResumeSeekTimer_Tick;
        _resumeSeekTimer.Start();
    }

    private void StopResumeSeekTimer()
    {
        if (_resumeSeekTimer == null) return;
        try
        {
            _resumeSeekTimer.Stop();
            _resumeSeekTimer.Tick -= ResumeSeekTimer_Tick;
        }
        catch { }

        _resumeSeekTimer = null;
    }

    /// <summary>换音轨后按用户意愿恢复播放。</summary>
    private void TryApplyAudioTrack(MpvClient client, int id, bool onlyIfDifferent)
    {
        try
        {
            var current = client.GetPropertyString("aid");
            if (onlyIfDifferent && !string.IsNullOrWhiteSpace(current)
                && string.Equals(current, id.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                return;

            client.SetAudioTrack(id);
            EnsurePlaybackResumed(client);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The id is cleared before it is applied, so a deferred track is applied once at most.
    /// </summary>
    private void FlushPendingAudioTrack(MpvClient client)
    {
        if (_pendingSetAudioTrackId is not { } id) return;
        _pendingSetAudioTrackId = null;
        TryApplyAudioTrack(client, id, onlyIfDifferent: true);
    }

    /// <summary>
    /// Unpauses only when the user wants to play, so a deliberate pause survives track changes and
    /// resume completion.
    /// </summary>
    private void EnsurePlaybackResumed(MpvClient client)
    {
        if (!_userWantsPlay)
            return;
        try
        {
            if (client.IsPaused)
                client.SetPause(false);
        }
        catch { }
    }

    /// <summary>
    /// The target is capped one second before the end; for example, start 3600 with duration 1800
    /// gives 1799. It counts as reached within 8 s short of the target, so target 600 at position
    /// 593 finishes. Finishing or timing out applies any deferred audio track, resumes if wanted,
    /// and attempts to clear buffering.
    /// </summary>
    private void ResumeSeekTimer_Tick(object? sender, EventArgs e)
    {
        MpvClient? client;
        lock (_clientLock)
            client = _client;
        if (client == null || IsEnd)
        {
            StopResumeSeekTimer();
            return;
        }

        _resumeSeekAttempts++;
        var target = _pendingStartSeconds;
        var dur = client.DurationSeconds;
        var pos = client.PositionSeconds;
        if (dur > 1)
            target = Math.Min(target, Math.Max(0, dur - 1));

        if (target > 0 && pos >= target - 8)
        {
            StopResumeSeekTimer();
            FlushPendingAudioTrack(client);
            EnsurePlaybackResumed(client);
            TryClearBuffering(client);
            return;
        }

        if (dur > target || client.IsSeekable || dur > 1)
            client.TrySeekAbsolute(target);

        if (_resumeSeekAttempts >= 40)
        {
            StopResumeSeekTimer();
            FlushPendingAudioTrack(client);
            EnsurePlaybackResumed(client);
            TryClearBuffering(client);
        }
    }

    /// <summary>
    /// Stays in Buffering while an external-audio wait is running, while mpv is paused for cache,
    /// while a resume seek is still more than 8 s short (target 600, position 100), or while
    /// neither duration nor position above 0.5 s is known. Once cleared, it stays cleared until
    /// another path resets _bufferingCleared.
    /// </summary>
    private void TryClearBuffering(MpvClient client)
    {
        if (_bufferingCleared || IsEnd) return;
        try
        {
            if (_externalAudioSeekTimer != null)
                return;

            if (client.IsPausedForCache) return;

            var dur = client.DurationSeconds;
            var pos = client.PositionSeconds;
            var target = _pendingStartSeconds;
            if (target > 0 && pos < target - 8 && _resumeSeekTimer != null)
                return;

            if (dur <= 0 && pos <= 0.5)
                return;

            _bufferingCleared = true;
            PublishPlayer("Buffering", new Dictionary<string, object?> { { "Buffering", 100f } });
        }
        catch { }
    }

    /// <summary>
    /// Probes at 0, 0.8, 2 and 4 s because tracks may appear late. The count check in
    /// ScheduleTrackPublish keeps the repeats from republishing an unchanged list.
    /// </summary>
    private void TryPublishTracksOnce(MpvClient client)
    {
        var gen = _trackProbeGeneration;
        ScheduleTrackPublish(client, gen, 0);
        ScheduleTrackPublish(client, gen, 800);
        ScheduleTrackPublish(client, gen, 2000);
        ScheduleTrackPublish(client, gen, 4000);
    }

    /// <summary>
    /// GetTracks runs on the thread pool. The generation and IsEnd are checked after the delay,
    /// after the read and again on the UI thread, so a load that starts in between discards the
    /// result.
    /// </summary>
    private void ScheduleTrackPublish(MpvClient client, int generation, int delayMs)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0)
                    await Task.Delay(delayMs).ConfigureAwait(false);
                if (generation != _trackProbeGeneration || IsEnd)
                    return;

                var tracks = client.GetTracks();
                if (generation != _trackProbeGeneration || IsEnd)
                    return;

                Dispatch(() =>
                {
                    if (generation != _trackProbeGeneration || IsEnd)
                        return;
                    try
                    {
                        var audioCount = tracks.Count(t =>
                            t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));

                        if (tracks.Count == 0)
                            return;
                        // For example, a first probe with one audio track publishes. A later probe
                        // still at one is skipped, and one at two after an external track is added
                        // publishes again.
                        if (_tracksPublished && audioCount <= _lastPublishedAudioCount)
                            return;

                        _tracksPublished = true;
                        _lastPublishedAudioCount = audioCount;
                        PublishPlayer("TimeChanged",
                            new Dictionary<string, object?> { { "Tracks", tracks } });
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch
            {
                // 切台已换客户端
            }
        });
    }

    /// <summary>
    /// Calling this again while a timer exists does nothing. Each 500 ms tick publishes the
    /// duration when it changes by more than 0.25 s, publishes the position whenever it is
    /// non-negative, and retries the buffering clear.
    /// </summary>
    private void StartTimeTimer()
    {
        if (_timeTimer != null) return;
        _timeTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timeTimer.Tick += (_, _) =>
        {
            MpvClient? client;
            lock (_clientLock)
                client = _client;
            if (client == null || IsEnd) return;
            try
            {
                var dur = client.DurationSeconds;
                if (dur > 0 && Math.Abs(dur - _lastDuration) > 0.25)
                {
                    _lastDuration = dur;
                    PublishPlayer("TimeChanged", new Dictionary<string, object?> { { "Duration", dur } });
                }

                var pos = client.PositionSeconds;
                if (pos >= 0)
                    PublishPlayer("TimeChanged", new Dictionary<string, object?> { { "CurTime", pos } });

                TryClearBuffering(client);
            }
            catch { }
        };
        _timeTimer.Start();
    }

    private void StopTimeTimer()
    {
        try
        {
            if (_timeTimer != null)
            {
                _timeTimer.Stop();
                _timeTimer = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the extra entries and adds the event name under "VlcMediaPlayer". Every outgoing
    /// message is sent to the player view model.
    /// </summary>
    private void PublishPlayer(string eventName, Dictionary<string, object?> extra)
    {
        var dic = new Dictionary<string, object?>(extra) { ["VlcMediaPlayer"] = eventName };
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, dic));
    }

    /// <summary>换集/换台：后台起新 MPV，只渲染到预创建 pending 画面；须第一帧就绪后再升画面 + 撤旧面。</summary>
    private async Task StartHotSwapAsync(Dictionary<string, object?> dic)
    {
        // An invalid URL reports failure with the message's token. Otherwise the token becomes
        // current, a rate that is unparsable or at most 0 becomes 1, and any earlier pending
        // client is aborted with keepToken so the new token stays current.
        if (IsEnd) return;
        if (dic.GetValueOrDefault("Uri") is not string url || string.IsNullOrWhiteSpace(url))
        {
            PublishHotSwapFailed(ReadHotSwapToken(dic), "Invalid video URL");
            return;
        }

        var token = ReadHotSwapToken(dic);
        _hotSwapToken = token;
        _hotSwapWasPlaying = dic.GetValueOrDefault("WasPlaying") is bool wp && wp;
        var sec = 0.0;
        if (dic.TryGetValue("seconds", out var sObj) && sObj != null)
            sec = Convert.ToDouble(sObj, System.Globalization.CultureInfo.InvariantCulture);
        if (!double.TryParse(dic.GetValueOrDefault("rate") as string ?? "1",
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rate)
            || rate <= 0)
            rate = 1;

        _hotSwapSpeed = (float)rate;
        AbortHotSwapInternal(disposePending: true, keepToken: true);

        IntPtr pendingHwnd = IntPtr.Zero;
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                pendingHwnd = CreatePendingVideoHwnd?.Invoke() ?? IntPtr.Zero;
            }
            catch (Exception)
            {
            }
        });

        // Without a second surface, or if the client cannot be built, the swap fails at once and
        // the foreground client is left untouched.
        if (pendingHwnd == IntPtr.Zero)
        {
            PublishHotSwapFailed(token, "Preview surface failed");
            return;
        }

        MpvClient? pending;
        try
        {
            pending = new MpvClient(pendingHwnd, null);
        }
        catch (Exception ex)
        {
            PublishHotSwapFailed(token, ex.Message);
            await Application.Current.Dispatcher.InvokeAsync(() => DiscardPendingVideoHwnd?.Invoke());
            return;
        }

        _pendingClient = pending;
        _pendingPlayUrl = url;
        _pendingFileLoaded = false;
        _pendingFileLoadedAt = null;
        _pendingPlayingSince = null;
        _pendingFirstReadyAt = null;
        _pendingLastSeekUtc = null;
        _pendingSeekCount = 0;
        _pendingSeekFromSeconds = 0;
        _pendingClockAdjusted = false;
        _pendingAlignStarted = null;
        _pendingRaised = false;
        // The volume to carry over comes from the message first, then from the foreground client,
        // then 100, and ReadHotSwapVolume clamps it to 0..200.
        lock (_clientLock)
        {
            try
            {
                _pendingOldVolume = ReadHotSwapVolume(dic,
                    (int)Math.Round(_client?.Volume ?? 100));
            }
            catch
            {
                _pendingOldVolume = ReadHotSwapVolume(dic, 100);
            }
        }

        // Both handlers check the token and the pending reference, so late events from a
        // superseded pending client have no effect. They are kept in fields so
        // UnwirePendingHandlers can detach them.
        _pendingErrorHandler = () => Dispatch(() =>
        {
            if (token != _hotSwapToken || !ReferenceEquals(_pendingClient, pending)) return;
            PublishHotSwapFailed(token, "MPV playback error");
            AbortHotSwapInternal(disposePending: true, keepToken: true);
        });
        _pendingFileLoadedHandler = () => Dispatch(() =>
        {
            if (token != _hotSwapToken || !ReferenceEquals(_pendingClient, pending)) return;
            _pendingFileLoaded = true;
            _pendingFileLoadedAt = DateTime.UtcNow;
        });
        pending.EncounteredError += _pendingErrorHandler;
        pending.FileLoaded += _pendingFileLoadedHandler;
        try
        {
            // The pending client loads muted, so only the foreground client is heard until the
            // swap.
            pending.SetMute(true);
            pending.Load(url, sec > 0 ? sec : null, rate);
        }
        catch (Exception ex)
        {
            PublishHotSwapFailed(token, ex.Message);
            AbortHotSwapInternal(disposePending: true, keepToken: true);
            return;
        }

        StartHotSwapPollTimer(token);
    }

    /// <summary>
    /// Polls every 250 ms. The lambda captures the token, so a tick from a superseded swap stops
    /// its own timer.
    /// </summary>
    private void StartHotSwapPollTimer(int token)
    {
        StopHotSwapPollTimer();
        _hotSwapPollTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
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
        catch { }
    }

    /// <summary>
    /// Stages run in order across ticks. First the pending client must load its file. Then video
    /// output must be ready or the position past 0.5 s, or 8 s must have passed since FileLoaded.
    /// Next the clocks must align, followed by one second of aligned play. On one tick the pending
    /// surface is raised, and on a later tick the swap happens.
    /// </summary>
    private void PollPendingHotSwap(int token)
    {
        if (token != _hotSwapToken || IsEnd)
        {
            StopHotSwapPollTimer();
            return;
        }

        var pending = _pendingClient;
        if (pending == null)
        {
            StopHotSwapPollTimer();
            return;
        }

        try
        {
            if (!_pendingFileLoaded) return;

            var ready = false;
            try
            {
                ready = pending.IsVideoOutputReady;
            }
            catch { }

            var pos = SafePosition(pending);
            if (ready)
                _pendingFirstReadyAt ??= DateTime.UtcNow;

            if (!ready && pos <= 0.5)
            {
                if (_pendingFileLoadedAt is { } fileLoadedAt && (DateTime.UtcNow - fileLoadedAt).TotalSeconds >= 8)
                {
                    // FileLoaded 后仍无画面 — 升出去等 Ready，不永远卡在预览位
                }
                else
                    return;
            }

            // Any alignment step resets _pendingPlayingSince, so the one-second settle only counts
            // time spent aligned without correction.
            if (CatchUpPendingToForeground(pending))
                return;

            _pendingPlayingSince ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _pendingPlayingSince.Value).TotalSeconds < 1)
                return;

            if (!_pendingRaised)
            {
                try
                {
                    RaisePendingVideoHwnd?.Invoke();
                }
                catch { }
                _pendingRaised = true;
                return;
            }

            StopHotSwapPollTimer();
            SwapToPendingClient(token);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>与前台时钟对齐后再升画面，避免 pending 从 0 秒播到前台进度时「秒切」。</summary>
    private bool CatchUpPendingToForeground(MpvClient pending)
    {
        // A seek issued less than 2 s ago that has not yet moved the pending client more than 0.4
        // s from where it started is still waited on. Returning true means "keep aligning, do not
        // promote yet".
        if (_pendingLastSeekUtc is { } seekAt
            && Math.Abs(SafePosition(pending) - _pendingSeekFromSeconds) <= 0.4
            && (DateTime.UtcNow - seekAt).TotalSeconds < 2)
        {
            _pendingPlayingSince = null;
            return true;
        }

        var foregroundSeconds = CurrentForegroundSeconds();
        var pendingSeconds = SafePosition(pending);
        var diff = foregroundSeconds - pendingSeconds;

        // Pending counts as aligned within 1.5 s of the foreground, or after 8 s of trying. In
        // both cases the speed and pause changes made while aligning are undone.
        if (Math.Abs(diff) <= 1.5)
        {
            RestorePendingClock(pending);
            _pendingAlignStarted = null;
            return false;
        }

        _pendingAlignStarted ??= DateTime.UtcNow;
        if ((DateTime.UtcNow - _pendingAlignStarted.Value).TotalSeconds >= 8)
        {
            RestorePendingClock(pending);
            _pendingAlignStarted = null;
            return false;
        }

        // Behind the foreground: the first correction is a seek to the live position plus a 0.3 s
        // lead. Later corrections play faster instead: ×2.5 when more than 4 s behind, otherwise
        // ×1.8; for example, at speed 1 and 6 s behind, speed becomes 2.5.
        if (diff > 1.5)
        {
            if (_pendingSeekCount == 0)
            {
                SeekPendingToLive(pending, lead: 0.3);
                _pendingLastSeekUtc = DateTime.UtcNow;
                _pendingSeekCount = 1;
                _pendingPlayingSince = null;
                return true;
            }

            try
            {
                pending.SetPause(false);
            }
            catch { }

            var rateBoost = diff > 4 ? 2.5f : 1.8f;
            try
            {
                pending.SetProperty("speed", (_hotSwapSpeed * rateBoost).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }

            _pendingClockAdjusted = true;
            _pendingPlayingSince = null;
            return true;
        }

        // pending 超前：恢复正常速度并暂停，等前台赶上
        try
        {
            pending.SetProperty("speed", _hotSwapSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
        if (_hotSwapWasPlaying)
        {
            try
            {
                pending.SetPause(true);
            }
            catch { }

            _pendingClockAdjusted = true;
        }

        _pendingPlayingSince = null;
        return true;
    }

    /// <summary>
    /// Runs only after a speed or pause change while aligning. Pause is released only when the
    /// foreground was playing, so a paused swap stays paused.
    /// </summary>
    private void RestorePendingClock(MpvClient pending)
    {
        if (!_pendingClockAdjusted) return;
        try
        {
            pending.SetProperty("speed", _hotSwapSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }

        if (_hotSwapWasPlaying)
        {
            try
            {
                pending.SetPause(false);
            }
            catch { }
        }

        _pendingClockAdjusted = false;
    }

    /// <summary>
    /// Reads under _clientLock, and NaN, non-positive or failing reads all give 0.
    /// SeekPendingToLive treats that 0 as "no live position".
    /// </summary>
    private double CurrentForegroundSeconds()
    {
        lock (_clientLock)
        {
            try
            {
                var pos = _client?.PositionSeconds ?? 0;
                if (!double.IsNaN(pos) && pos > 0) return pos;
            }
            catch { }
        }

        return 0;
    }

    private static double SafePosition(MpvClient pending)
    {
        try
        {
            var pos = pending.PositionSeconds;
            if (!double.IsNaN(pos) && pos > 0) return pos;
        }
        catch { }

        return 0;
    }

    /// <summary>
    /// The lead is added only while playing, to cover the time the seek takes. The pre-seek
    /// position is recorded for the stalled-seek check in CatchUpPendingToForeground.
    /// </summary>
    private void SeekPendingToLive(MpvClient pending, double lead)
    {
        var live = CurrentForegroundSeconds();
        if (live <= 0) return;

        if (_hotSwapWasPlaying)
            live += lead;

        _pendingSeekFromSeconds = SafePosition(pending);
        try
        {
            pending.SeekAbsolute(live);
        }
        catch { }
    }

    /// <summary>
    /// The token is incremented before anything else, so the pending handlers and poll ticks tied
    /// to this swap become stale. The token parameter, not the new field value, is reported in
    /// HotSwapReady.
    /// </summary>
    private void SwapToPendingClient(int token)
    {
        if (token != _hotSwapToken || IsEnd) return;
        var pending = _pendingClient;
        if (pending == null) return;

        // 取消该 token 的其它等待分支
        _hotSwapToken++;
        StopHotSwapPollTimer();
        UnwirePendingHandlers(pending);

        MpvClient? old;
        lock (_clientLock)
        {
            old = _client;
            _client = pending;
            _pendingClient = null;
        }

        // Volume and mute are taken from the outgoing client when it can be read, clamped to
        // 0..200; otherwise the volume captured at swap start is used with mute off.
        var volume = _pendingOldVolume;
        var muted = false;
        try
        {
            if (old != null)
            {
                volume = Math.Clamp((int)Math.Round(old.Volume), 0, 200);
                muted = old.IsMuted;
            }
        }
        catch { }

        _hotSwapIgnoreBuffering = true;

        // 须先于 CommitPendingVideoHwnd
        RestorePendingClock(pending);

        try
        {
            // The old client is muted before its surface is replaced, so the two audio streams do
            // not overlap.
            if (old != null && !ReferenceEquals(old, pending))
                old.SetMute(true);
        }
        catch { }

        if (!_pendingRaised)
        {
            try
            {
                RaisePendingVideoHwnd?.Invoke();
            }
            catch { }
            _pendingRaised = true;
        }

        try
        {
            CommitPendingVideoHwnd?.Invoke();
        }
        catch { }

        try
        {
            pending.SetVolume(volume);
        }
        catch { }

        try
        {
            pending.SetMute(muted);
        }
        catch { }

        try
        {
            pending.SetProperty("speed", _hotSwapSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }

        if (_hotSwapWasPlaying)
        {
            try
            {
                pending.SetPause(false);
            }
            catch { }
        }
        else
        {
            try
            {
                pending.SetPause(true);
            }
            catch { }
        }

        // The old client stays reachable through _retiredClient so ShutdownClient can still
        // dispose it. Its own disposal waits 800 ms, after which surface recycling waits a further
        // 800 ms.
        if (old != null && !ReferenceEquals(old, pending))
        {
            lock (_clientLock)
                _retiredClient = old;
            _ = DisposeRetiredClientLater(old);
        }
        else
        {
            _ = RecycleRetiredHwndLater();
        }

        // Events are wired only after the client became _client, so IsCurrentClient accepts them.
        // Track and buffering state are reset and the generation bumped, as for a fresh load.
        WireClientEvents(pending);
        if (_pendingPlayUrl != null)
        {
            _currentPlayPath = _pendingPlayUrl;
            _hlsSourceMasterUrl = IsHttpUrl(_pendingPlayUrl) ? _pendingPlayUrl : null;
        }
        _tracksPublished = false;
        _bufferingCleared = false;
        _lastPublishedAudioCount = 0;
        _trackProbeGeneration++;
        StartTimeTimer();

        PublishPlayer("HotSwapReady", new Dictionary<string, object?>
        {
            { "HotSwapToken", token },
            { "PlayingPaused", _hotSwapWasPlaying },
            { "Volume", volume },
            { "Mute", muted }
        });

        _ = ClearHotSwapIgnoreBufferingLater();
        TryPublishTracksOnce(pending);
    }

    /// <summary>
    /// Disposal happens only if this client is still the retired one; ShutdownClient may already
    /// have taken and disposed it. The surface recycle runs in finally either way.
    /// </summary>
    private async Task DisposeRetiredClientLater(MpvClient oldClient)
    {
        try
        {
            try
            {
                await Task.Delay(800).ConfigureAwait(false);
                lock (_clientLock)
                {
                    if (!ReferenceEquals(_retiredClient, oldClient))
                        return;
                    _retiredClient = null;
                }

                try
                {
                    oldClient.Stop();
                }
                catch { }

                try
                {
                    oldClient.Dispose();
                }
                catch { }
            }
            catch { }
        }
        finally
        {
            await RecycleRetiredHwndLater().ConfigureAwait(false);
        }
    }

    private async Task RecycleRetiredHwndLater()
    {
        try
        {
            await Task.Delay(800).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    RecycleRetiredVideoHwnd?.Invoke();
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Clears the flag after 2.5 s regardless of which swap set it.
    /// </summary>
    private async Task ClearHotSwapIgnoreBufferingLater()
    {
        try
        {
            await Task.Delay(2500).ConfigureAwait(false);
        }
        catch { }

        _hotSwapIgnoreBuffering = false;
    }

    /// <summary>
    /// keepToken false invalidates every outstanding hot-swap callback. disposePending false only
    /// stops polling. Handlers are removed before stop and dispose so the dying pending client does
    /// not fire into them. The pending surface is discarded even when there is no pending client.
    /// </summary>
    private void AbortHotSwapInternal(bool disposePending = true, bool keepToken = false)
    {
        StopHotSwapPollTimer();
        if (!keepToken)
            _hotSwapToken++;

        if (!disposePending)
            return;

        MpvClient? pending;
        lock (_clientLock)
        {
            pending = _pendingClient;
            _pendingClient = null;
        }

        UnwirePendingHandlers(pending);
        if (pending != null)
        {
            try
            {
                pending.SetMute(true);
            }
            catch { }

            try
            {
                pending.Stop();
            }
            catch { }

            try
            {
                pending.Dispose();
            }
            catch { }
        }

        try
        {
            DiscardPendingVideoHwnd?.Invoke();
        }
        catch { }

        _pendingFileLoaded = false;
        _pendingFileLoadedAt = null;
        _pendingPlayingSince = null;
        _pendingFirstReadyAt = null;
        _pendingLastSeekUtc = null;
        _pendingSeekCount = 0;
        _pendingSeekFromSeconds = 0;
        _pendingClockAdjusted = false;
        _pendingAlignStarted = null;
        _pendingRaised = false;
    }

    private void UnwirePendingHandlers(MpvClient? pending)
    {
        if (pending == null)
            return;
        try
        {
            if (_pendingErrorHandler != null)
                pending.EncounteredError -= _pendingErrorHandler;
        }
        catch { }

        try
        {
            if (_pendingFileLoadedHandler != null)
                pending.FileLoaded -= _pendingFileLoadedHandler;
        }
        catch { }

        _pendingErrorHandler = null;
        _pendingFileLoadedHandler = null;
    }

    private void PublishHotSwapFailed(int token, string reason)
    {
        PublishPlayer("HotSwapFailed", new Dictionary<string, object?>
        {
            { "HotSwapToken", token },
            { "Reason", reason ?? string.Empty }
        });
    }

    /// <summary>
    /// A missing, null or unconvertible token reads as 0.
    /// </summary>
    private static int ReadHotSwapToken(Dictionary<string, object?> dic)
    {
        if (!dic.TryGetValue("HotSwapToken", out var o) || o == null)
            return 0;
        try
        {
            return Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A message volume of 0 or more is clamped to 200 at most, so 250 gives 200. A missing,
    /// negative or unconvertible value uses the fallback, and a negative fallback becomes 50.
    /// </summary>
    internal static int ReadHotSwapVolume(Dictionary<string, object?> dic, int fallback)
    {
        try
        {
            if (dic.TryGetValue("Volume", out var v) && v != null)
            {
                var parsed = Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
                if (parsed >= 0)
                    return Math.Clamp(parsed, 0, 200);
            }
        }
        catch { }

        if (fallback < 0)
            return 50;

        return Math.Clamp(fallback, 0, 200);
    }

    /// <summary>
    /// Runs inline when already on the UI thread; otherwise it is queued with BeginInvoke and not
    /// awaited. With no Application or dispatcher, the action is dropped.
    /// </summary>
    private static void Dispatch(Action action)
    {
        try
        {
            var d = Application.Current?.Dispatcher;
            if (d == null) return;
            if (d.CheckAccess()) action();
            else d.BeginInvoke(action);
        }
        catch { }
    }

    /// <summary>
    /// Creates one global hook at most; a second Loaded finds it set and returns.
    /// </summary>
    private void SubscribeHooks()
    {
        try
        {
            if (_globalHook != null) return;
            _globalHook = Hook.GlobalEvents();
            _globalHook.KeyDownTxt += OnGlobalKeyDown;
        }
        catch (Exception)
        {
        }
    }

    private void UnsubscribeHooks()
    {
        try
        {
            if (_globalHook == null) return;
            _globalHook.KeyDownTxt -= OnGlobalKeyDown;
            _globalHook.Dispose();
            _globalHook = null;
        }
        catch { }
    }

    /// <summary>
    /// Emergency close is checked before the key-enable setting, so it works even with shortcuts
    /// off. With global keyboard off, keys count only when the player window is in the foreground
    /// and focus is not in a text input.
    /// </summary>
    private void OnGlobalKeyDown(object? sender, KeyDownTxtEventArgs e)
    {
        if (TryHandleEmergencyClose(e))
            return;

        if (!App.GlobalVariable.SettingConstant.IsEnableKeys) return;
        if (App.GlobalVariable.SettingConstant.IsGlobalKeyboard)
            Dispatch(() => KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue)));
        else if (User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle))
        {
            if (Keyboard.FocusedElement is TextBox or RichTextBox or PasswordBox) return;
            Dispatch(() => KeyHandle(KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue)));
        }
    }

    /// <summary>
    /// Ctrl+Shift+W：应急关闭（清除窗口置顶 + 异步关闭）。
    /// </summary>
    private bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
    {
        // Matches Ctrl+Shift+W without Alt. It acts when global keyboard is on, or the player is
        // foreground or topmost. It then clears topmost, announces ForceClose and posts a close to
        // the window.
        try
        {
            var args = e.KeyEvent;
            if (!args.Control || !args.Shift || args.Alt || args.KeyCode != System.Windows.Forms.Keys.W)
                return false;

            var foreground = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
            var topMost = User32Class.IsWindowTopMost(PlayerWindowHandle);
            if (!App.GlobalVariable.SettingConstant.IsGlobalKeyboard && !foreground && !topMost)
                return false;

            User32Class.ClearWindowTopMost(PlayerWindowHandle);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.PlayerMpvWindow, new Dictionary<string, object?> { { "ForceClose", null } }));
            User32Class.PostClose(PlayerWindowHandle);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Escape only leaves maximized state. Other keys except bare modifiers are matched against
    /// stored shortcuts as JSON key lists normalised to left modifiers in Ctrl, Alt, Shift order;
    /// for example, Ctrl+Right becomes [LeftCtrl, Right]. A shortcut missing from settings
    /// serialises to "null" and cannot match.
    /// </summary>
    private void KeyHandle(Key key)
    {
        try
        {
            MpvClient? client;
            lock (_clientLock)
                client = _client;
            if (client == null || IsEnd) return;

            if (key == Key.Escape)
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.PlayerViewModel,
                        new Dictionary<string, object?>
                        {
                            { "IsFocusMode", false },
                            { "WindowState", WindowState.Normal }
                        }));
                }

                return;
            }

            if (key is < Key.LeftShift or > Key.RightAlt)
            {
                var keyList = new List<Key>();
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) keyList.Add(Key.LeftCtrl);
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) keyList.Add(Key.LeftAlt);
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) keyList.Add(Key.LeftShift);
                keyList.Add(key);

                var shortcutKeyModels = App.GlobalVariable.SettingConstant.ShortcutKeys;
                if (shortcutKeyModels == null)
                    return;
                var keyListString = JsonConvert.SerializeObject(keyList);
                if (keyListString == null)
                    return;

                if (keyListString == JsonConvert.SerializeObject(
                        shortcutKeyModels.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                {
                    client.TogglePause();
                    _userWantsPlay = !client.IsPaused;
                    if (client.IsPaused)
                        _externalAudioSeekResumePlay = false;
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Volume Up")?.Keys)
                         || IsVolumeUpKey(key))
                {
                    AdjustVolume(client, 10);
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Volume Down")?.Keys)
                         || IsVolumeDownKey(key))
                {
                    AdjustVolume(client, -10);
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                {
                    HandleSeek(client, new Dictionary<string, object?> { { "Forward", null } });
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                {
                    HandleSeek(client, new Dictionary<string, object?> { { "Backward", null } });
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                {
                    if (WindowState == WindowState.Normal)
                        WindowState = WindowState.Maximized;
                }
                else if (keyListString == JsonConvert.SerializeObject(
                             shortcutKeyModels.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys)
                         && WindowState == WindowState.Maximized)
                    WindowState = WindowState.Normal;

                // Focus mode is switched off after every non-modifier key, whether or not it
                // matched a shortcut.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.PlayerViewModel,
                    new Dictionary<string, object?> { { "IsFocusMode", false } }));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 音量+：小键盘加号、媒体音量键、加号键。
    /// </summary>
    private static bool IsVolumeUpKey(Key key) =>
        key == Key.Add || key == Key.VolumeUp || key == Key.OemPlus;

    /// <summary>
    /// Mirrors IsVolumeUpKey, so these keys lower volume even without a configured shortcut.
    /// </summary>
    private static bool IsVolumeDownKey(Key key) =>
        key == Key.Subtract || key == Key.VolumeDown || key == Key.OemMinus;

    /// <summary>
    /// An unreadable or negative volume starts from 50. The result is clamped to 0..200, so 195
    /// plus 10 gives 200.
    /// </summary>
    private static void AdjustVolume(MpvClient client, int delta)
    {
        var current = client.Volume;
        if (double.IsNaN(current) || current < 0) current = 50;
        client.SetVolume(Math.Clamp(current + delta, 0, 200));
    }
}
