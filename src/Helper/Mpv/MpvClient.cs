/*
 * Wraps a libmpv DLL that is loaded at run time, so the app can drive playback, read state and
 * receive events through plain .NET calls. The constructor loads the native exports, sets options,
 * initializes mpv, subscribes to a few properties and starts a background thread that drains mpv's
 * event queue. Every native call on the handle, including the event drain, runs under one lock.
 * Dispose stops playback, stops the event thread and destroys the handle on a helper thread with a
 * timeout. The library is unloaded only when that destroy finishes in time.
 */
using DalroTia.Resources.Models;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace DalroTia.Resources.Helper.Mpv;

/// <summary>
/// 最小 libmpv 客户端，用于完全接管播放器后端。
/// </summary>
internal sealed class MpvClient : IDisposable
{
    /// <summary>
    /// Serializes every native call on the mpv handle. The event thread also holds it while it
    /// reads and dispatches each event.
    /// </summary>
    private readonly object _apiLock = new();
    /// <summary>
    /// Set by the native wakeup callback when mpv queues events. The event thread waits on it
    /// between drains.
    /// </summary>
    private readonly AutoResetEvent _wakeup = new(false);
    private readonly Thread _eventThread;
    private readonly MpvNative.MpvTerminateDestroy _terminateDestroy;
    private readonly MpvNative.MpvCommand _command;
    private readonly MpvNative.MpvSetPropertyString _setPropertyString;
    private readonly MpvNative.MpvSetProperty _setProperty;
    private readonly MpvNative.MpvGetPropertyString _getPropertyString;
    private readonly MpvNative.MpvGetProperty _getProperty;
    private readonly MpvNative.MpvFree _free;
    private readonly MpvNative.MpvWaitEvent _waitEvent;
    private readonly MpvNative.MpvObserveProperty _observeProperty;
    private readonly MpvNative.MpvSetWakeupCallback _setWakeupCallback;
    private readonly MpvNative.MpvErrorString _errorString;
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not garbage-collected while mpv can
    /// still call it.
    /// </summary>
    private readonly MpvNative.MpvWakeupCallback _wakeupCallback;
    /// <summary>
    /// Zero once Dispose has taken the handle; the event loop returns when it sees zero.
    /// </summary>
    private nint _handle;
    private nint _dll;
    /// <summary>
    /// Read by the event thread without the lock, so it is volatile. It is cleared by Dispose or by
    /// mpv's Shutdown event.
    /// </summary>
    private volatile bool _running = true;
    private bool _disposed;

    /// <summary>
    /// All of these are raised on the mpv-event-loop thread while _apiLock is held. Handlers may
    /// call back into this client on that thread because the lock is re-entrant, but calls from
    /// other threads wait until the handler returns.
    /// </summary>
    public event Action? FileLoaded;
    public event Action? PlaybackRestarted;
    public event Action? EndReached;
    public event Action? EncounteredError;
    public event Action<bool>? PauseChanged;
    public event Action<bool>? PausedForCacheChanged;
    public event Action<bool>? MuteChanged;
    public event Action<double>? VolumeChanged;
    public event Action<string>? LogMessage;
    public event Action? TrackListChanged;

    public MpvClient(nint hwnd, string? dllPath = null)
    {
        // With no explicit path, ResolveDllPath returns the first existing candidate, or the first
        // candidate so the error below names it.
        dllPath ??= ResolveDllPath();
        if (!File.Exists(dllPath))
        {
            throw new FileNotFoundException("libmpv-2.dll not found. Place LGPL build under DalroTia/libmpv/.", dllPath);
        }

        _dll = MpvNative.LoadLibrary(dllPath);
        if (_dll == nint.Zero)
        {
            throw new InvalidOperationException("LoadLibrary failed: " + dllPath);
        }

        // Each export is resolved up front; any missing function throws here, before the mpv
        // handle is created.
        var create = Load<MpvNative.MpvCreate>("mpv_create");
        var initialize = Load<MpvNative.MpvInitialize>("mpv_initialize");
        var setOptionString = Load<MpvNative.MpvSetOptionString>("mpv_set_option_string");
        _terminateDestroy = Load<MpvNative.MpvTerminateDestroy>("mpv_terminate_destroy");
        _command = Load<MpvNative.MpvCommand>("mpv_command");
        _setPropertyString = Load<MpvNative.MpvSetPropertyString>("mpv_set_property_string");
        _setProperty = Load<MpvNative.MpvSetProperty>("mpv_set_property");
        _getPropertyString = Load<MpvNative.MpvGetPropertyString>("mpv_get_property_string");
        _getProperty = Load<MpvNative.MpvGetProperty>("mpv_get_property");
        _free = Load<MpvNative.MpvFree>("mpv_free");
        _waitEvent = Load<MpvNative.MpvWaitEvent>("mpv_wait_event");
        _observeProperty = Load<MpvNative.MpvObserveProperty>("mpv_observe_property");
        _setWakeupCallback = Load<MpvNative.MpvSetWakeupCallback>("mpv_set_wakeup_callback");
        _errorString = Load<MpvNative.MpvErrorString>("mpv_error_string");
        var requestLogMessages = Load<MpvNative.MpvRequestLogMessages>("mpv_request_log_messages");

        _handle = create.Invoke();
        if (_handle == nint.Zero)
        {
            throw new InvalidOperationException("mpv_create failed");
        }

        // "wid" embeds mpv's video output in the given native window; with a zero handle mpv keeps
        // its default output behaviour.
        if (hwnd != nint.Zero)
        {
            Check(setOptionString.Invoke(_handle, "wid", hwnd.ToInt64().ToString(CultureInfo.InvariantCulture)), "set wid");
        }

        Check(setOptionString.Invoke(_handle, "vo", "gpu"), "set vo");
        // From here on the option return codes are ignored, so an option this libmpv build rejects
        // is skipped instead of failing construction.
        setOptionString.Invoke(_handle, "gpu-api", "d3d11");
        setOptionString.Invoke(_handle, "d3d11-flip", "no");
        setOptionString.Invoke(_handle, "input-default-bindings", "no");
        setOptionString.Invoke(_handle, "input-vo-keyboard", "no");
        setOptionString.Invoke(_handle, "input-cursor", "no");
        setOptionString.Invoke(_handle, "osc", "no");
        setOptionString.Invoke(_handle, "osd-level", "0");
        setOptionString.Invoke(_handle, "terminal", "no");
        setOptionString.Invoke(_handle, "cursor-autohide", "no");
        setOptionString.Invoke(_handle, "idle", "yes");
        setOptionString.Invoke(_handle, "keep-open", "no");
        setOptionString.Invoke(_handle, "resume-playback", "no");
        setOptionString.Invoke(_handle, "save-position-on-quit", "no");
        setOptionString.Invoke(_handle, "force-seekable", "yes");
        setOptionString.Invoke(_handle, "hr-seek", "yes");
        // Matches the 0..200 clamp in SetVolume.
        setOptionString.Invoke(_handle, "volume-max", "200");

        // 性能与稳定性优化
        setOptionString.Invoke(_handle, "hwdec", "auto");
        setOptionString.Invoke(_handle, "audio-display", "no");
        setOptionString.Invoke(_handle, "cache", "yes");
        setOptionString.Invoke(_handle, "cache-pause", "yes");
        setOptionString.Invoke(_handle, "audio-exclusive", "no");
        setOptionString.Invoke(_handle, "audio-buffer", "0.2");
        setOptionString.Invoke(_handle, "cache-secs", "10");
        setOptionString.Invoke(_handle, "demuxer-readahead-secs", "10");
        setOptionString.Invoke(_handle, "demuxer-lavf-probesize", "2000000");
        setOptionString.Invoke(_handle, "demuxer-lavf-analyzeduration", "1.5");

        // 允许本地 m3u8 播放列表引用网络分片。
        setOptionString.Invoke(_handle, "load-unsafe-playlists", "yes");
        // demuxer-lavf-o is set once with both entries, because each set replaces the whole
        // key-value list.
        setOptionString.Invoke(_handle, "demuxer-lavf-o", "protocol_whitelist=[file,http,https,tcp,tls,crypto,data,httpproxy],allowed_extensions=ALL");
        // The stream layer gets its own protocol whitelist, separate from the demuxer options
        // above.
        setOptionString.Invoke(_handle, "stream-lavf-o", "protocol_whitelist=[file,http,https,tcp,tls,crypto,data,httpproxy]");

        // Options above must be set before mpv_initialize; after it, runtime changes go through
        // the property setters.
        Check(initialize.Invoke(_handle), "mpv_initialize");
        // Log messages at warning level and above arrive as LogMessage events; a failure to
        // subscribe is ignored.
        try { requestLogMessages.Invoke(_handle, "warn"); } catch { }

        // The numbers are reply ids; HandlePropertyChange dispatches by property name and format,
        // not by these ids.
        _observeProperty.Invoke(_handle, 1, "pause", MpvNative.MpvFormat.Flag);
        _observeProperty.Invoke(_handle, 2, "paused-for-cache", MpvNative.MpvFormat.Flag);
        _observeProperty.Invoke(_handle, 3, "mute", MpvNative.MpvFormat.Flag);
        _observeProperty.Invoke(_handle, 4, "volume", MpvNative.MpvFormat.Double);
        _observeProperty.Invoke(_handle, 5, "track-list/count", MpvNative.MpvFormat.Int64);

        _wakeupCallback = _ =>
        {
            try
            {
                _wakeup.Set();
            }
            catch
            {
            }
        };
        // From here mpv calls _wakeupCallback from its own threads whenever new events are queued.
        _setWakeupCallback.Invoke(_handle, _wakeupCallback, nint.Zero);

        _eventThread = new Thread(EventLoop)
        {
            IsBackground = true,
            Name = "mpv-event-loop"
        };
        _eventThread.Start();
    }

    public static string ResolveDllPath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "libmpv", "libmpv-2.dll"),
            Path.Combine(baseDir, "libmpv-2.dll"),
            Path.Combine(baseDir, "Mpv", "libmpv-2.dll"),
        };
        // Order gives priority: libmpv subfolder, then the app folder, then an Mpv subfolder.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    public void SetProperty(string name, string value)
    {
        lock (_apiLock)
        {
            // Throws InvalidOperationException with mpv's error text on a negative result.
            Check(_setPropertyString.Invoke(_handle, name, value), $"set {name}");
        }
    }

    public void SetPropertyFlag(string name, bool value)
    {
        // mpv's flag format is a 32-bit int, so the bool is written as 1 or 0 into an unmanaged
        // buffer that is freed after the call.
        var flag = value ? 1 : 0;
        var ptr = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(ptr, flag);
            lock (_apiLock)
            {
                Check(_setProperty.Invoke(_handle, name, MpvNative.MpvFormat.Flag, ptr), $"set {name}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public string? GetPropertyString(string name)
    {
        nint value;
        lock (_apiLock)
        {
            // The returned string is owned by mpv; it is copied to a managed string and then
            // released with mpv_free, not Marshal.
            value = _getPropertyString.Invoke(_handle, name);
        }

        if (value == nint.Zero)
        {
            // Zero means the property could not be read, for example when nothing is loaded.
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(value);
        }
        finally
        {
            _free.Invoke(value);
        }
    }

    public double GetPropertyDouble(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(double));
        try
        {
            int error;
            lock (_apiLock)
            {
                error = _getProperty.Invoke(_handle, name, MpvNative.MpvFormat.Double, ptr);
            }

            // Any read error yields 0, so callers cannot tell a failure from a real zero value.
            return error == 0 ? Marshal.PtrToStructure<double>(ptr) : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public bool GetPropertyFlag(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            int error;
            lock (_apiLock)
            {
                error = _getProperty.Invoke(_handle, name, MpvNative.MpvFormat.Flag, ptr);
            }

            // A failed read is reported as false.
            return error == 0 && Marshal.ReadInt32(ptr) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public long GetPropertyLong(string name)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(long));
        try
        {
            int error;
            lock (_apiLock)
            {
                error = _getProperty.Invoke(_handle, name, MpvNative.MpvFormat.Int64, ptr);
            }
            // A failed read is reported as 0.
            return error == 0 ? Marshal.ReadInt64(ptr) : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
    public void Load(string url, double? startSeconds = null, double? rate = null)
    {
        // start / speed 作为全局属性设置（mpv_set_property_string）。
        if (startSeconds is > 0)
        {
            // Formatted with up to three decimals in invariant culture, e.g. 12.3456 becomes
            // "12.346". Null, zero or negative values reset start to "none".
            SetProperty("start", startSeconds.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        else
        {
            try { SetProperty("start", "none"); } catch { }
        }

        // Speeds within 0.001 of 1 count as normal: 1.0005 resets speed to "1", while 1.25 sets
        // "1.25".
        if (rate is > 0 && Math.Abs(rate.Value - 1d) > 0.001)
        {
            SetProperty("speed", rate.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        else
        {
            // 重置成默认 1.0，避免被前一集的倍速污染
            try { SetProperty("speed", "1"); } catch { }
        }

        // 本地 m3u8 强制走 hls demuxer，其余情况恢复自动选择。
        var loadUrl = url;
        if (IsLocalM3u8(url))
        {
            // Forcing the hls format stays set until the next Load; a non-m3u8 load clears demuxer
            // and the lavf format back to automatic selection.
            try { SetProperty("demuxer", "lavf"); SetProperty("demuxer-lavf-format", "hls"); } catch { }
            loadUrl = NormalizeLocalFileUrl(url);
        }
        else
        {
            try { SetProperty("demuxer", ""); } catch { }
            try { SetProperty("demuxer-lavf-format", ""); } catch { }
        }

        // "replace" drops the current file and starts this one immediately.
        Command("loadfile", loadUrl, "replace");
        // The pause property persists across loads, so it is cleared or a paused client would load
        // the new file paused.
        SetPropertyFlag("pause", false);
    }

    private static bool IsLocalM3u8(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return url.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLocalFileUrl(string path)
    {
        // mpv 能接受纯路径，但结合 hls demuxer 时用 file:// 能减少绝对路径 fallback 的坑
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return path;
        try { return new Uri(Path.GetFullPath(path)).AbsoluteUri; }
        catch { return path; }
    }

    public void SetPause(bool pause) => SetPropertyFlag("pause", pause);

    /// <summary>
    /// Reads the current flag and then writes its opposite, taking the lock separately for each
    /// step.
    /// </summary>
    public void TogglePause() => SetPropertyFlag("pause", !IsPaused);

    public bool IsPaused => GetPropertyFlag("pause");

    public void Stop()
    {
        // Errors are swallowed, so stopping with nothing loaded is harmless.
        try { Command("stop"); } catch { }
    }

    /// <summary>
    /// "exact" asks for a precise seek rather than a keyframe seek; 2.5 is sent as "2.5".
    /// </summary>
    public void SeekRelative(double seconds) =>
        Command("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture), "relative+exact");

    public void SeekAbsolute(double seconds)
    {
        // Negative targets clamp to 0, so -3 seeks to the start.
        if (seconds < 0) seconds = 0;
        var targetStr = seconds.ToString("0.###", CultureInfo.InvariantCulture);

        try
        {
            Command("seek", targetStr, "absolute+exact");
        }
        catch
        {
            try
            {
                // If the exact seek is rejected, a plain absolute seek is tried, then writing
                // time-pos directly. Only a failure of that last write escapes.
                Command("seek", targetStr, "absolute");
            }
            catch
            {
                SetProperty("time-pos", targetStr);
            }
        }
    }

    public bool TrySeekAbsolute(double seconds)
    {
        try
        {
            // Returns false only when all three seek attempts in SeekAbsolute failed.
            SeekAbsolute(seconds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void SeekPercent(double percent)
    {
        // Takes a 0..1 fraction and sends a percentage: 0.25 becomes "25", and 1.4 clamps to
        // "100".
        percent = Math.Clamp(percent, 0, 1);
        Command("seek", (percent * 100).ToString("0.###", CultureInfo.InvariantCulture), "absolute-percent");
    }

    public double PositionSeconds => GetPropertyDouble("time-pos");

    public double DurationSeconds => GetPropertyDouble("duration");

    /// <summary>
    /// mpv returns the string "yes" when the stream is seekable; null or any other text gives
    /// false.
    /// </summary>
    public bool IsSeekable => string.Equals(GetPropertyString("seekable"), "yes", StringComparison.OrdinalIgnoreCase);

    public bool IsSeeking => GetPropertyFlag("seeking");

    public bool IsPausedForCache => GetPropertyFlag("paused-for-cache");

    public bool IsVideoOutputReady
    {
        get
        {
            try
            {
                // Ready needs a configured video output plus either a positive output width or an
                // estimated filter frame rate above 1.
                if (!GetPropertyFlag("vo-configured"))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            try
            {
                // A failure here is ignored so the frame-rate check still runs.
                if (GetPropertyLong("video-out-params/w") > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return GetPropertyDouble("estimated-vf-fps") > 1d;
            }
            catch
            {
                return false;
            }
        }
    }

    public bool HasSelectedExternalAudio()
    {
        try
        {
            // First asks the selected audio track's external flag, then falls back to whether it
            // has an external filename.
            if (GetPropertyFlag("current-tracks/audio/external"))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            return !string.IsNullOrWhiteSpace(GetPropertyString("current-tracks/audio/external-filename"));
        }
        catch
        {
            return false;
        }
    }

    public double AudioPtsSeconds => GetPropertyDouble("audio-pts");

    public void SetVolume(double volume)
    {
        volume = Math.Clamp(volume, 0, 200);
        SetProperty("volume", volume.ToString("0.###", CultureInfo.InvariantCulture));
    }

    public double Volume => GetPropertyDouble("volume");

    public void SetMute(bool mute) => SetPropertyFlag("mute", mute);

    public void ToggleMute() => SetPropertyFlag("mute", !GetPropertyFlag("mute"));

    public bool IsMuted => GetPropertyFlag("mute");

    public void SetAudioDelay(double seconds) =>
        SetProperty("audio-delay", seconds.ToString("0.###", CultureInfo.InvariantCulture));

    public void SetAudioTrack(int id) => SetProperty("aid", id.ToString(CultureInfo.InvariantCulture));

    public void AddAudio(string url, string? title = null, string? lang = null)
    {
        if (!string.IsNullOrWhiteSpace(lang))
        {
            // mpv reads audio-add arguments by position (url, flags, title, lang), so a language
            // without a title passes an empty title to keep lang in place.
            Command("audio-add", url, "select", title ?? string.Empty, lang);
            return;
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            Command("audio-add", url, "select", title);
            return;
        }

        Command("audio-add", url, "select");
    }

    public int? FindExternalAudioId(string url, string? qualityToken = null)
    {
        try
        {
            // Two passes over the track list: the per-index property read first, then the JSON
            // read if the first pass finds nothing or throws. Inside a pass tracks are checked in
            // order, so a quality-token match on an earlier track wins over an exact URL match on
            // a later one.
            foreach (var t in GetTracksByIndex())
            {
                if (!t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!t.IsExternal)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(url) &&
                    string.Equals(t.ExternalUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return t.Id;
                }

                // Substring match: with token "192k", a track whose external filename contains
                // "...192k.m4a" is returned.
                if (!string.IsNullOrWhiteSpace(qualityToken) &&
                    !string.IsNullOrWhiteSpace(t.ExternalUrl) &&
                    t.ExternalUrl.Contains(qualityToken, StringComparison.OrdinalIgnoreCase))
                {
                    return t.Id;
                }
            }
        }
        catch
        {
        }

        try
        {
            foreach (var it in GetTracksByJson())
            {
                if (!it.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!it.IsExternal)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(url) &&
                    string.Equals(it.ExternalUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return it.Id;
                }

                if (!string.IsNullOrWhiteSpace(qualityToken) &&
                    !string.IsNullOrWhiteSpace(it.ExternalUrl) &&
                    it.ExternalUrl.Contains(qualityToken, StringComparison.OrdinalIgnoreCase))
                {
                    return it.Id;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public void SetAspectRatio(string? ratio)
    {
        // Empty input or "Default" clears the override with "no".
        if (string.IsNullOrWhiteSpace(ratio) || ratio.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            SetProperty("video-aspect-override", "no");
            return;
        }

        SetProperty("video-aspect-override", ratio);
    }

    public void SetHardwareDecoding(bool enable)
    {
        SetProperty("hwdec", enable ? "auto" : "no");
    }

    /// <summary>
    /// Maps a scale where 1 is neutral to mpv's -100..100 range: 1.5 gives 50, 0 gives -100, and 3
    /// clamps to 100.
    /// </summary>
    public void SetBrightness(float vlcBrightness)
    {
        var mpvBrightness = Math.Clamp((vlcBrightness - 1f) * 100d, -100, 100);
        SetProperty("brightness", mpvBrightness.ToString("0.###", CultureInfo.InvariantCulture));
    }

    public void SetCrop(string? crop)
    {
        if (string.IsNullOrWhiteSpace(crop) || crop.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            // An empty value clears any crop.
            SetProperty("video-crop", "");
            return;
        }

        SetProperty("video-crop", crop);
    }

    public void SetNetworkCaching(uint seconds)
    {
        // Both the cache and demuxer readahead get the same number of seconds.
        SetProperty("cache-secs", seconds.ToString(CultureInfo.InvariantCulture));
        SetProperty("demuxer-readahead-secs", seconds.ToString(CultureInfo.InvariantCulture));
    }

    public void SetChannelMode(string? channel)
    {
        // 用 pan 过滤器构建声道过滤器链，影响 libmpv 的所有音频输出
        var filter = channel?.ToLowerInvariant() switch
        {
            "stereo" => "",  // default: no filter
            "rstereo" => "lavfi=[pan=stereo|c0=c1|c1=c0]",  // Right->Left swap
            "left" => "lavfi=[pan=stereo|c0=c0|c1=c0]",
            "right" => "lavfi=[pan=stereo|c0=c1|c1=c1]",
            "dolbys" => "lavfi=[pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1]",
            _ => null
        };

        // Unknown or null modes leave the current audio filters untouched.
        if (filter is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(filter))
        {
            // Clears all audio filters with the af command; if the command fails, the af property
            // is set to empty instead.
            try { Command("af", "clr", ""); }
            catch { SetProperty("af", ""); }
        }
        else
        {
            // Setting the property replaces the whole filter chain with this single pan filter.
            SetProperty("af", filter);
        }
    }

    public List<PlayerTrackInfo> GetTracks()
    {
        // JSON 元数据中的音轨更多时优先采用 JSON 结果。
        var indexed = GetTracksByIndex();
        var json = GetTracksByJson();
        var idxAudio = indexed.Count(t => t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));
        var jsonAudio = json.Count(t => t.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase));

        // With 2 audio tracks by index and 3 in JSON, the JSON list is used; with 2 and 2 the
        // indexed list wins; with 0 and 0 the JSON list is returned.
        var source = (jsonAudio > idxAudio) ? json : (idxAudio > 0 ? indexed : json);

        try
        {
            // Also writes the raw track-list JSON to a fixed file in the temp folder. Failures
            // there are ignored and do not change the result.
            var raw = GetPropertyString("track-list");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "dalrotia-mpv-track-list.json"), raw);
            }
        }
        catch
        {
        }

        return source;
    }

    private List<PlayerTrackInfo> GetTracksByJson()
    {
        var result = new List<PlayerTrackInfo>();
        var raw = GetPropertyString("track-list");
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Returns an empty list when nothing is loaded; parse errors also leave whatever was
            // added before the failure.
            return result;
        }

        try
        {
            var array = JArray.Parse(raw);
            foreach (var item in array)
            {
                result.Add(ParseTrackToken(item));
            }
        }
        catch (Exception)
        {
        }

        return result;
    }

    private List<PlayerTrackInfo> GetTracksByIndex()
    {
        var result = new List<PlayerTrackInfo>();
        try {
        // The count is read as Int64 first and, if that gives 0 or fails softly, as a double.
        var count = GetPropertyLong("track-list/count");
        if (count <= 0)
        {
            count = (long)GetPropertyDouble("track-list/count");
        }

        for (var i = 0; i < count; i++)
        {
            var prefix = $"track-list/{i}/";
            var type = GetPropertyString(prefix + "type") ?? "";
            // Entries whose type cannot be read are skipped rather than added with blank fields.
            if (string.IsNullOrWhiteSpace(type))
            {
                continue;
            }

            var layout = GetPropertyString(prefix + "audio-channels")
                         ?? GetPropertyString(prefix + "demux-channels");
            // Uses the demuxer's channel count when positive, otherwise derives it from the layout
            // name.
            var channels = (int)GetPropertyLong(prefix + "demux-channel-count");
            if (channels <= 0)
            {
                channels = ParseChannelCount(layout);
            }

            result.Add(new PlayerTrackInfo
            {
                Id = (int)GetPropertyLong(prefix + "id"),
                Kind = type,
                Codec = GetPropertyString(prefix + "codec"),
                Language = GetPropertyString(prefix + "lang"),
                Title = GetPropertyString(prefix + "title"),
                Channels = channels,
                ChannelLayout = layout,
                SampleRate = (int)GetPropertyLong(prefix + "demux-samplerate"),
                Bitrate = GetPropertyLong(prefix + "demux-bitrate"),
                Width = (int)GetPropertyLong(prefix + "demux-w"),
                Height = (int)GetPropertyLong(prefix + "demux-h"),
                IsDefault = GetPropertyFlag(prefix + "default"),
                IsSelected = GetPropertyFlag(prefix + "selected"),
                IsExternal = GetPropertyFlag(prefix + "external"),
                ExternalUrl = GetPropertyString(prefix + "external-filename"),
            });
        }
        }
        catch (Exception)
        {
            // Any exception discards everything, so callers get either a full list or an empty
            // one.
            result.Clear();
        }

        return result;
    }

    private static PlayerTrackInfo ParseTrackToken(JToken token)
    {
        var layout = token.Value<string?>("audio-channels")
                     ?? token.Value<string?>("demux-channels");
        // Missing JSON fields fall back to 0, false or null. Bitrate, width and height each try a
        // second field name before defaulting.
        var channels = token.Value<int?>("demux-channel-count") ?? 0;
        if (channels <= 0)
        {
            channels = ParseChannelCount(layout);
        }

        return new PlayerTrackInfo
        {
            Id = token.Value<int?>("id") ?? 0,
            Kind = token.Value<string>("type") ?? "",
            Codec = token.Value<string>("codec"),
            Language = token.Value<string>("lang"),
            Title = token.Value<string>("title"),
            Channels = channels,
            ChannelLayout = layout,
            SampleRate = token.Value<int?>("demux-samplerate") ?? 0,
            Bitrate = token.Value<long?>("demux-bitrate") ?? token.Value<long?>("bitrate") ?? 0,
            Width = token.Value<int?>("demux-w") ?? token.Value<int?>("src-w") ?? 0,
            Height = token.Value<int?>("demux-h") ?? token.Value<int?>("src-h") ?? 0,
            IsDefault = token.Value<bool?>("default") ?? false,
            IsSelected = token.Value<bool?>("selected") ?? false,
            IsExternal = token.Value<bool?>("external") ?? false,
            ExternalUrl = token.Value<string>("external-filename"),
        };
    }

    private static int ParseChannelCount(string? layout)
    {
        if (string.IsNullOrWhiteSpace(layout))
        {
            return 0;
        }

        var normalized = layout.Trim().ToLowerInvariant();
        // Examples: "Mono" gives 1, "stereo" gives 2, "5.1(side)" gives 6, "3" gives 3, and "quad"
        // gives 0.
        if (normalized is "mono" or "1")
        {
            return 1;
        }

        if (normalized is "stereo" or "2")
        {
            return 2;
        }

        // 7.1 and 6.1 are tested before 5.1 and 5.0, so the larger layout is matched first.
        if (normalized.StartsWith("7.1") || normalized.Contains("7.1"))
        {
            return 8;
        }

        if (normalized.StartsWith("6.1") || normalized.Contains("6.1"))
        {
            return 7;
        }

        if (normalized.StartsWith("5.1") || normalized.Contains("5.1"))
        {
            return 6;
        }

        if (normalized.StartsWith("5.0") || normalized.Contains("5.0"))
        {
            return 5;
        }

        return int.TryParse(normalized, out var value) ? value : 0;
    }

    public void Command(params string[] args)
    {
        // Builds a null-terminated argv array of UTF-8 strings: Command("seek","5","relative")
        // uses four slots, the last being zero. Slots start at zero, so the finally block frees
        // only the strings that were allocated, even if encoding fails partway.
        var pointers = new nint[args.Length + 1];
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                pointers[i] = StringToUtf8HGlobal(args[i]);
            }

            pointers[args.Length] = nint.Zero;
            var array = Marshal.AllocHGlobal(nint.Size * pointers.Length);
            try
            {
                for (var i = 0; i < pointers.Length; i++)
                {
                    Marshal.WriteIntPtr(array, i * nint.Size, pointers[i]);
                }

                lock (_apiLock)
                {
                    // A negative mpv result throws after the lock is released; the native buffers
                    // are still freed by the finally blocks.
                    Check(_command.Invoke(_handle, array), "mpv_command");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(array);
            }
        }
        finally
        {
            foreach (var p in pointers)
            {
                if (p != nint.Zero)
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }
    }

    private void EventLoop()
    {
        while (_running)
        {
            try
            {
                // Waits up to 200 ms for a wakeup, so the loop also notices _running turning false
                // without a new event.
                _ = _wakeup.WaitOne(200);

                while (_running)
                {
                    nint eventPtr;
                    lock (_apiLock)
                    {
                        // Dispose sets the handle to zero; checking it under the lock keeps the
                        // drain from touching a handle that is being destroyed.
                        if (_handle == nint.Zero)
                        {
                            return;
                        }

                        // Timeout 0 makes mpv_wait_event return at once; the inner loop drains
                        // every queued event until mpv reports None.
                        eventPtr = _waitEvent.Invoke(_handle, 0);
                        if (eventPtr == nint.Zero)
                        {
                            break;
                        }

                        var evt = Marshal.PtrToStructure<MpvNative.MpvEvent>(eventPtr);
                        if (evt.event_id == MpvNative.MpvEventId.None)
                        {
                            break;
                        }

                        // Event data points into mpv-owned memory that stays valid only until the
                        // next wait call, so it is read here before the next loop turn.
                        HandleEvent(evt);
                    }
                }
            }
            catch (Exception)
            {
                // keep loop alive
            }
        }
    }

    private void HandleEvent(MpvNative.MpvEvent ev)
    {
        switch (ev.event_id)
        {
            case MpvNative.MpvEventId.Shutdown:
                // Ends both loops once the current drain pass returns.
                _running = false;
                break;
            case MpvNative.MpvEventId.EndFile:
                if (ev.data != nint.Zero)
                {
                    var end = Marshal.PtrToStructure<MpvNative.MpvEventEndFile>(ev.data);
                    // Only error and end-of-file reasons raise events; stop, quit and other
                    // reasons are ignored.
                    if (end.reason == MpvNative.MpvEndFileReason.Error)
                    {
                        EncounteredError?.Invoke();
                    }
                    else if (end.reason == MpvNative.MpvEndFileReason.Eof)
                    {
                        EndReached?.Invoke();
                    }
                }

                break;
            case MpvNative.MpvEventId.PlaybackRestart:
                PlaybackRestarted?.Invoke();
                break;
            case MpvNative.MpvEventId.FileLoaded:
                FileLoaded?.Invoke();
                break;
            case MpvNative.MpvEventId.PropertyChange:
                if (ev.data != nint.Zero)
                {
                    HandlePropertyChange(Marshal.PtrToStructure<MpvNative.MpvEventProperty>(ev.data));
                }

                break;
            case MpvNative.MpvEventId.LogMessage:
                if (ev.data != nint.Zero)
                {
                    var msg = Marshal.PtrToStringUTF8(Marshal.PtrToStructure<MpvNative.MpvEventLogMessage>(ev.data).text);
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        LogMessage?.Invoke(msg!.TrimEnd());
                    }
                }

                break;
        }
    }

    private void HandlePropertyChange(MpvNative.MpvEventProperty prop)
    {
        var name = Marshal.PtrToStringUTF8(prop.name);
        // A zero data pointer means the value is unavailable, for example the volume before audio
        // starts, so nothing is raised.
        if (string.IsNullOrEmpty(name) || prop.data == nint.Zero)
        {
            return;
        }

        switch (name)
        {
            // The format guards keep each value read at the width mpv actually sent: Flag as a
            // 32-bit int, Double as a double.
            case "pause" when prop.format == MpvNative.MpvFormat.Flag:
                PauseChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "paused-for-cache" when prop.format == MpvNative.MpvFormat.Flag:
                PausedForCacheChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "mute" when prop.format == MpvNative.MpvFormat.Flag:
                MuteChanged?.Invoke(Marshal.ReadInt32(prop.data) != 0);
                break;
            case "volume" when prop.format == MpvNative.MpvFormat.Double:
                VolumeChanged?.Invoke(Marshal.PtrToStructure<double>(prop.data));
                break;
            // Raised on every change of the count regardless of its format, so handlers re-read
            // the tracks themselves.
            case "track-list/count":
                TrackListChanged?.Invoke();
                break;
        }
    }

    private static nint StringToUtf8HGlobal(string value)
    {
        // The appended "\0" gives native code a terminated string. The caller owns the buffer and
        // must free it with FreeHGlobal.
        var bytes = System.Text.Encoding.UTF8.GetBytes(value + "\0");
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }

    private T Load<T>(string name) where T : Delegate
    {
        // Looks the export up in the library loaded by the constructor.
        var procAddress = MpvNative.GetProcAddress(_dll, name);
        if (procAddress == nint.Zero)
        {
            throw new InvalidOperationException($"Failed to load mpv function '{name}'.");
        }

        return Marshal.GetDelegateForFunctionPointer<T>(procAddress);
    }

    private void Check(int error, string what)
    {
        // mpv reports errors as negative codes; zero and positive results pass.
        if (error < 0)
        {
            // mpv_error_string gives the text; if the marshaled text is null, the numeric code is
            // used instead.
            var msg = Marshal.PtrToStringUTF8(_errorString.Invoke(error)) ?? error.ToString();
            throw new InvalidOperationException($"{what} failed: {msg} ({error})");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting _running first lets the event thread leave its loops on its next check.
        _disposed = true;
        _running = false;

        // 1) 尽快停止音频输出，降低对用户体验的影响（播放器切剧集/解码失败时）
        try { Command("stop"); } catch { }
        // Pausing as well as stopping silences audio even if the stop command fails.
        try { SetPropertyFlag("pause", true); } catch { }
        // The wakeup callback is cleared before the handle goes away, so mpv stops calling into a
        // delegate whose event is about to be disposed.
        try { _setWakeupCallback.Invoke(_handle, null, nint.Zero); } catch { }
        try { _wakeup.Set(); } catch { }
        try
        {
            if (_eventThread.IsAlive)
            {
                // Waits at most 300 ms for the event thread to finish its current drain pass.
                _eventThread.Join(300);
            }
        }
        catch
        {
        }

        var handle = _handle;
        _handle = nint.Zero;
        if (handle != nint.Zero)
        {
            Exception? destroyEx = null;
            // mpv_terminate_destroy runs on its own background thread so the caller can stop
            // waiting after a timeout.
            var destroyThread = new Thread(() =>
            {
                try
                {
                    _terminateDestroy.Invoke(handle);
                }
                catch (Exception ex)
                {
                    destroyEx = ex;
                }
            })
            {
                IsBackground = true,
                Name = "mpv-terminate-destroy"
            };

            destroyThread.Start();

            // mpv_terminate_destroy 会同步等待所有工作线程退出，可能长时间阻塞；
            // 2 秒后放弃等待销毁（句柄随进程退出释放），不让调用线程死等。
            if (!destroyThread.Join(2000))
            {
                AppLogger.Warning(
                    "[MpvClient] mpv_terminate_destroy timed out after 2s; abandoning handle to unblock UI",
                    "Player");
                try
                {
                    _wakeup.Dispose();
                }
                catch
                {
                }

                // On timeout the library stays loaded, because the destroy call may still be
                // running inside it.
                return;
            }

            if (destroyEx != null)
            {
                AppLogger.Warning("[MpvClient] mpv_terminate_destroy: " + destroyEx.Message, "Player", destroyEx);
            }
        }

        try
        {
            _wakeup.Dispose();
        }
        catch
        {
        }

        if (_dll != nint.Zero)
        {
            // Reached only after a timely destroy, so no mpv code is still running when the
            // library is unloaded.
            MpvNative.FreeLibrary(_dll);
            _dll = nint.Zero;
        }
    }
}
