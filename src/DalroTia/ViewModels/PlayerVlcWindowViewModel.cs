/*
 * Drives a LibVLC video window from Prism event-aggregator messages: dictionaries keyed to this
 * view model start playback, seek, change options or begin a hot swap, and VLC player events are
 * turned back into dictionaries for the player view model. A hot swap preloads a second
 * MediaPlayer on its own window handle and polls it on a dispatcher timer. It aligns that player's
 * clock with the foreground player, then promotes it and disposes the old one in the background.
 * _playGate serialises play and swap setup, _hotSwapToken invalidates stale swap work, and IsEnd
 * silences callbacks once playback ends or the window closes.
 */
using Gma.System.MouseKeyHook;
using LibVLCSharp.Shared;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Cursor = System.Windows.Input.Cursor;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Mouse = System.Windows.Input.Mouse;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace DalroTia.ViewModels
{
    /// <summary>
    /// Holds one foreground player (MediaPlayer, wired to the MediaPlayer_* handlers) and, while a
    /// hot swap runs, one pending player (_pendingPlayer, wired to the PendingPlayer_* handlers).
    /// SwapToPendingPlayer clears _pendingPlayer before promoting it, and DiscardPendingPlayer
    /// skips disposal when the two fields refer to the same object.
    /// </summary>
    class PlayerVlcWindowViewModel : BindableBase
    {
        readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Bound to the window. The "StateChanged" command publishes it to the player view model,
        /// and KeyHandle moves it between Normal and Maximized.
        /// </summary>
        WindowState _windowState;
        public WindowState WindowState
        {
            get { return _windowState; }
            set { SetProperty(ref _windowState, value); }
        }

        /// <summary>
        /// Once true, the working VLC handlers, brightness application, hot-swap polling and the
        /// async load, play and swap steps return early. Closing, AbortPlayback and EndReached set
        /// it; only a new "Play" message clears it.
        /// </summary>
        bool _isEnd;
        public bool IsEnd
        {
            get { return _isEnd; }
            set { SetProperty(ref _isEnd, value); }
        }

        /// <summary>
        /// Set by the "Loaded" state. MediaPlayerLoadCoreAsync waits up to 15 seconds for it before
        /// it creates LibVLC.
        /// </summary>
        bool IsLoaded { get; set; }

        /// <summary>
        /// Shared by the foreground and pending players. It is created on the thread pool in
        /// MediaPlayerLoadCoreAsync, and on Closing it is handed to a background task that disposes
        /// it after the player.
        /// </summary>
        LibVLC _libVLC;
        /// <summary>
        /// Holds the single in-flight load shared by concurrent EnsureMediaPlayerAsync callers. The
        /// loader nulls it again when it gives up, so a later call can retry.
        /// </summary>
        Task _mediaPlayerLoadTask;
        /// <summary>
        /// Length in seconds as last published. MediaPlayer_TimeChanged republishes Duration only
        /// when the player's Length differs from this value.
        /// </summary>
        public double duration;

        LibVLCSharp.Shared.MediaPlayer _mediaPlayer;
        public LibVLCSharp.Shared.MediaPlayer MediaPlayer
        {
            get { return _mediaPlayer; }
            set { SetProperty(ref _mediaPlayer, value); }
        }

        /// <summary>
        /// Used for the foreground check on shortcut keys and as the target of the emergency close.
        /// </summary>
        public IntPtr PlayerWindowHandle { get; set; }

        /// <summary>
        /// Supplied by the view and invoked on the dispatcher. It must return a nonzero handle,
        /// which becomes the pending player's Hwnd before Media is assigned; zero or an exception
        /// fails the swap with "Preview surface failed".
        /// </summary>
        public Func<IntPtr> CreatePendingHotSwapHwnd { get; set; }

        /// <summary>Mostra o handle de preload (embaixo) antes da troca; o antigo fica por cima mudo.</summary>
        public Action RaisePendingHotSwapHwnd { get; set; }

        /// <summary>Remove o VideoView do canal principal antes de liberar o HWND reservado.</summary>
        public Action DetachForegroundVideoView { get; set; }

        /// <summary>
        /// Invoked in SwapToPendingPlayer after DetachForegroundVideoView and before MediaPlayer is
        /// replaced by the pending player.
        /// </summary>
        public Action CommitPendingHotSwapHwnd { get; set; }

        /// <summary>
        /// Invoked by every DiscardPendingPlayer call, even when there is no pending player to
        /// dispose.
        /// </summary>
        public Action DiscardPendingHotSwapHwnd { get; set; }

        /// <summary>
        /// Invoked on the dispatcher about 800 ms after a committed swap, through
        /// RecycleRetiredHotSwapHwndLater.
        /// </summary>
        public Action RecycleRetiredHotSwapHwnd { get; set; }

        /// <summary>
        /// Serialises Time changes made by "Time" messages and by the Fast Forward and Rewind
        /// shortcuts.
        /// </summary>
        protected object monitor = new object();
        readonly object _mediaPlayerLoadLock = new object();
        /// <summary>
        /// Admits one PlayMediaAsync or StartHotSwapAsync body at a time, so media assignment on
        /// the foreground player and creation of a pending player do not interleave.
        /// </summary>
        readonly SemaphoreSlim _playGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Decides from successive poll samples when the pending player is ready to commit. It is
        /// reset whenever the pending player is not committable or has just been changed, so older
        /// samples do not count.
        /// </summary>
        readonly HotSwapPlaybackReadiness _pendingReadiness = new HotSwapPlaybackReadiness();

        /// <summary>
        /// Base playback rate for the swap, parsed from the message. Catch-up multiplies it while
        /// the pending player is behind, and the promoted player is set back to it.
        /// </summary>
        float _hotSwapRate = 1f;
        /// <summary>
        /// Foreground audio track captured at swap start; -1 means nothing to restore.
        /// PollPendingHotSwap applies it to the pending player once.
        /// </summary>
        int _pendingPreservedAudioTrack = -1;
        /// <summary>
        /// Volume to carry over if the old player's Volume cannot be read, or reads negative, at
        /// commit time.
        /// </summary>
        int _pendingOldVolume = 100;
        /// <summary>
        /// Latest requested brightness, already clamped to 0..2. The debounce timer applies
        /// whatever value sits here when it fires.
        /// </summary>
        float _pendingBrightness = 1f;
        /// <summary>
        /// NaN means nothing has been applied on the current player yet, so the 0.01 dedupe check
        /// in ApplyBrightnessCore cannot skip the next value.
        /// </summary>
        float _appliedBrightness = float.NaN;

        /// <summary>
        /// Returns the message's Volume clamped to 0..200 when it is present, convertible and
        /// nonnegative; otherwise it returns the fallback clamped, with a negative fallback
        /// becoming 50. Example: Volume "150" gives 150 and Volume 300 gives 200. Volume -1 with
        /// fallback 80 gives 80, and no Volume with fallback -1 gives 50. Conversion failures fall
        /// through to the fallback.
        /// </summary>
        internal static int ReadVolume(Dictionary<string, object> dic, int fallback)
        {
            try
            {
                if (dic.TryGetValue("Volume", out object volObj) && volObj != null)
                {
                    int v = Convert.ToInt32(volObj, CultureInfo.InvariantCulture);
                    if (v >= 0)
                        return Math.Clamp(v, 0, 200);
                }
            }
            catch { }

            return fallback < 0 ? 50 : Math.Clamp(fallback, 0, 200);
        }

        /// <summary>
        /// The filter lets only messages keyed to this view model reach OnMessageReceived, and they
        /// run on the publisher's thread. Passing false for keepSubscriberReferenceAlive makes
        /// Prism hold the subscriber weakly.
        /// </summary>
        public PlayerVlcWindowViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.PlayerVlcWindowViewModel));

            // The view sends lifecycle strings through this command; strings not listed below are
            // ignored.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                switch (p as string)
                {
                    // Loaded must come before any player can exist. IsLoaded releases the waiting
                    // load task, Subscribe installs the keyboard hook, and creation starts without
                    // being awaited. The view is then told to take CtrPlayerView.
                    case "Loaded":
                        IsLoaded = true;
                        Subscribe();
                        EnsureMediaPlayerAsync();

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                        {
                            { "CtrPlayerView", null }
                        }));
                        break;
                    case "Unloaded":
                        Unsubscribe();
                        break;
                    // The order matters. IsEnd goes first so every callback and async step bails
                    // out, then the brightness timer and adjust filter are stopped while the
                    // player still exists. Any pending swap is discarded, native handlers are
                    // detached, and only then is the window notified.
                    case "Closing":
                        IsEnd = true;
                        StopBrightnessTimer();
                        DisableVideoAdjustSafe();
                        AbortHotSwapInternal(disposePending: true);
                        // First: detach native callbacks on the UI thread (safe, instant).
                        PrepareMediaPlayerForCloseOnUiThread();
                        Mouse.OverrideCursor = null;
                        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                        {
                            { "Closing", null}
                        }));
                        // Never Stop/Dispose on the UI thread: the player and LibVLC are released in the background.
                        MediaPlayer player = MediaPlayer;
                        LibVLC libToDispose = _libVLC;
                        // The fields are cleared before the background task starts, so UI-side
                        // code sees no player while disposal runs on the captured references.
                        MediaPlayer = null;
                        _libVLC = null;
                        // Media is disposed before the player, and LibVLC last because both
                        // players were created from it. Each step has its own try, so one failure
                        // does not skip the rest.
                        Task.Run(() =>
                        {
                            try
                            {
                                if (player != null)
                                {
                                    try { player.Media?.Dispose(); } catch { }
                                    try { player.Media = null; } catch { }
                                    try { player.Dispose(); } catch { }
                                }
                                try { libToDispose?.Dispose(); } catch { }
                            }
                            catch
                            {
                            }
                        });
                        break;
                    // Reports the window's current state to the player view model, which keeps its
                    // own copy.
                    case "StateChanged":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                        {
                            { "WindowState", WindowState }
                        }));
                        break;
                }
            });
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        /// <summary>
        /// Dispatches on the message's "MediaPlayer" entry. Play, HotSwapPlay and HotSwapAbort are
        /// handled even before a player exists. Every other command needs MediaPlayer and is
        /// dropped silently without one.
        /// </summary>
        void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> dic = message.Value;

            if (dic != null && dic.ContainsKey("MediaPlayer"))
            {
                if (dic["MediaPlayer"]?.Equals("Play") == true)
                {
                    // A fresh Play cancels any swap in progress and discards its pending player.
                    // It clears the end flag so handlers work again, and it allows the new media's
                    // track list to be published.
                    AbortHotSwapInternal(disposePending: true);
                    IsEnd = false;
                    _tracksPublished = false;
                    if (dic.GetValueOrDefault("Uri") is string path)
                    {
                        // seconds and rate become VLC options, and an absent or blank rate becomes
                        // "1". Example: seconds 90 with rate "1.5" yields start-time=90 and
                        // rate=1.5.
                        dic.TryGetValue("seconds", out double seconds);
                        dic.TryGetValue("rate", out string rate);
                        rate = string.IsNullOrWhiteSpace(rate) ? "1" : rate;

                        var options = new[]
                        {
                            $"start-time={seconds}",
                            $"rate={rate}"
                        };

                        // The view is told to show buffering at once, before the player or the
                        // media may even exist.
                        _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                            {
                                { "VlcMediaPlayer", "Buffering" },
                                { "Buffering", true}
                            }));

                        // Not awaited. PlayMediaAsync waits on _playGate itself, so back-to-back
                        // Play messages run one after another.
                        PlayMediaAsync(path, options);
                    }
                }
                else if (dic["MediaPlayer"]?.Equals("HotSwapPlay") == true)
                {
                    // Not awaited. StartHotSwapAsync reports its own failures through
                    // HotSwapFailed messages.
                    StartHotSwapAsync(dic);
                }
                else if (dic["MediaPlayer"]?.Equals("HotSwapAbort") == true)
                {
                    AbortHotSwapInternal(disposePending: true);
                }
                else if (MediaPlayer != null)
                {
                    if (dic["MediaPlayer"]?.Equals("Pause") == true)
                    {
                        // A bool Pause entry sets the paused state explicitly; without one,
                        // Pause() toggles.
                        if (dic.GetValueOrDefault("Pause") is bool pause)
                            MediaPlayer.SetPause(pause);
                        else
                            MediaPlayer?.Pause();
                    }
                    else if (dic["MediaPlayer"]?.Equals("Time") == true)
                    {
                        // The first matching encoding wins. A TimeSpan gives exact milliseconds,
                        // long and int are whole seconds, and double is fractional seconds.
                        // Percent is a fraction of Length applied on a thread-pool task, and
                        // Forward and Backward move 10 seconds. Example: a double 12.5 sets 12500
                        // ms, and Percent 0.25 with a Length of 400000 ms sets 100000 ms.
                        lock (monitor)
                        {
                            if (dic.GetValueOrDefault("Time") is TimeSpan time)
                                MediaPlayer.Time = (long)time.TotalMilliseconds;
                            else if (dic.GetValueOrDefault("Time") is long timeInWholeSeconds)
                                MediaPlayer.Time = timeInWholeSeconds * 1000;
                            else if (dic.GetValueOrDefault("Time") is double timeInSeconds)
                                MediaPlayer.Time = (long)(timeInSeconds * 1000);
                            else if (dic.GetValueOrDefault("Time") is int timeInInt)
                                MediaPlayer.Time = (timeInInt) * 1000L;
                            else if (dic.GetValueOrDefault("Percent") is double percent)
                                Task.Run(() => MediaPlayer.Time = (long)(MediaPlayer.Length * percent));
                            else if (dic.ContainsKey("Forward"))
                                MediaPlayer.Time += 10000;
                            else if (dic.ContainsKey("Backward"))
                                MediaPlayer.Time -= 10000;
                        }
                    }
                    else if (dic["MediaPlayer"]?.Equals("Mute") == true)
                    {
                        // A bool Mute entry sets the state; without one, the mute state toggles.
                        if (dic.TryGetValue("Mute", out bool Mute))
                            MediaPlayer.Mute = Mute;
                        else
                            MediaPlayer.ToggleMute();
                    }
                    else if (dic["MediaPlayer"]?.Equals("Volume") == true)
                    {
                        // Values above 200 are capped at 200 before they reach VLC.
                        dic.TryGetValue("Volume", out int Volume);
                        MediaPlayer.Volume = Volume > 200 ? 200 : Volume;
                    }
                    else if (dic["MediaPlayer"]?.Equals("AudioDelay") == true)
                    {
                        dic.TryGetValue("AudioDelay", out int AudioDelay);
                        // The value is negated and scaled by 1,000,000 because VLC takes the delay
                        // in microseconds. Example: AudioDelay 2 gives -2000000, which is two
                        // seconds earlier.
                        MediaPlayer.SetAudioDelay(AudioDelay * -1000000);
                    }
                    else if (dic["MediaPlayer"]?.Equals("AddSlave") == true)
                    {
                        // The external audio source is added on a thread-pool task. The true
                        // argument asks VLC to select it once it has been added.
                        Task.Run(() =>
                        {
                            dic.TryGetValue("Uri", out string Uri);
                            MediaPlayer.AddSlave(MediaSlaveType.Audio, Uri!, true);
                        });
                    }
                    else if (dic["MediaPlayer"]?.Equals("SetAudioTrack") == true)
                    {
                        // Any added slaves are cleared from the current media before the track is
                        // selected by ID, on a thread-pool task.
                        Task.Run(() =>
                        {
                            dic.TryGetValue("ID", out int ID);
                            MediaPlayer.Media?.ClearSlaves();
                            MediaPlayer.SetAudioTrack(ID);
                        });
                    }
                    else if (dic["MediaPlayer"]?.Equals("AspectRatio") == true)
                    {
                        dic.TryGetValue("AspectRatio", out string aspectRatio);
                        MediaPlayer.AspectRatio = aspectRatio;
                    }
                    else if (dic["MediaPlayer"]?.Equals("EnableHardwareDecoding") == true)
                    {
                        dic.TryGetValue("EnableHardwareDecoding", out bool EnableHardwareDecoding);
                        MediaPlayer.EnableHardwareDecoding = EnableHardwareDecoding;
                    }
                    else if (dic["MediaPlayer"]?.Equals("Brightness") == true)
                    {
                        // Brightness goes through the debounce instead of straight to VLC.
                        dic.TryGetValue("Brightness", out float Brightness);
                        ScheduleBrightnessApply(Brightness);
                    }
                    else if (dic["MediaPlayer"]?.Equals("CropGeometry") == true)
                    {
                        dic.TryGetValue("CropGeometry", out string CropGeometry);
                        MediaPlayer.CropGeometry = CropGeometry;
                    }
                    else if (dic["MediaPlayer"]?.Equals("SetChannel") == true)
                    {
                        dic.TryGetValue("SetChannel", out AudioOutputChannel Channel);
                        MediaPlayer.SetChannel(Channel); ;
                    }
                    else if (dic["MediaPlayer"]?.Equals("NetworkCaching") == true)
                    {
                        dic.TryGetValue("NetworkCaching", out uint NetworkCaching);
                        // The message value is multiplied by 1000 to give milliseconds, so
                        // NetworkCaching 3 sets 3000.
                        MediaPlayer.NetworkCaching = NetworkCaching * 1000;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the clamped value and lets a 50 ms background-priority dispatcher timer apply the
        /// latest stored value once; the timer then stops itself. Example: 1.2, 1.4 and 1.5
        /// arriving within 50 ms leave only 1.5 applied. Clamping turns 3 into 2 and -1 into 0.
        /// </summary>
        void ScheduleBrightnessApply(float brightness)
        {
            if (IsEnd || MediaPlayer == null)
                return;

            _pendingBrightness = Math.Clamp(brightness, 0f, 2f);

            // Defer VLC adjust-filter changes so rapid updates collapse into one.
            if (_brightnessApplyTimer == null)
            {
                _brightnessApplyTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(50)
                };
                _brightnessApplyTimer.Tick += (_, _) =>
                {
                    _brightnessApplyTimer?.Stop();
                    if (!IsEnd)
                        ApplyBrightnessCore(_pendingBrightness);
                };
            }

            // A running timer is not restarted, so the apply happens 50 ms after the first request
            // of a burst, using the newest value.
            if (!_brightnessApplyTimer.IsEnabled)
                _brightnessApplyTimer.Start();
        }

        /// <summary>
        /// Skips values within 0.01 of the last applied one. On first use it enables VLC's adjust
        /// filter and records that, then sets Brightness. IsEnd is checked again after enabling
        /// because closing may start meanwhile. A failure leaves _appliedBrightness unchanged, so a
        /// later call tries again.
        /// </summary>
        void ApplyBrightnessCore(float brightness)
        {
            if (MediaPlayer == null || IsEnd)
                return;

            if (!float.IsNaN(_appliedBrightness) && Math.Abs(_appliedBrightness - brightness) < 0.01f)
                return;

            try
            {
                if (!_videoAdjustEnabled)
                {
                    MediaPlayer.SetAdjustInt(VideoAdjustOption.Enable, 1);
                    if (IsEnd)
                        return;
                    _videoAdjustEnabled = true;
                }

                if (IsEnd || MediaPlayer == null)
                    return;

                MediaPlayer.SetAdjustFloat(VideoAdjustOption.Brightness, brightness);
                _appliedBrightness = brightness;
            }
            catch { }
        }

        /// <summary>
        /// Dropping the timer keeps a queued tick from applying brightness after close. A later
        /// ScheduleBrightnessApply creates a new timer.
        /// </summary>
        void StopBrightnessTimer()
        {
            try
            {
                if (_brightnessApplyTimer != null)
                {
                    _brightnessApplyTimer.Stop();
                    _brightnessApplyTimer = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns the filter off only when this class enabled it and a player exists. The flag
        /// always ends false. After a real disable, the applied value is reset to NaN, so
        /// brightness is reapplied if the filter is enabled again.
        /// </summary>
        void DisableVideoAdjustSafe()
        {
            if (!_videoAdjustEnabled || MediaPlayer == null)
            {
                _videoAdjustEnabled = false;
                return;
            }

            try
            {
                MediaPlayer.SetAdjustInt(VideoAdjustOption.Enable, 0);
            }
            catch { }
            finally
            {
                _videoAdjustEnabled = false;
                _appliedBrightness = float.NaN;
            }
        }

        /// <summary>
        /// Called when the user stops watching. Sets IsEnd first so VLC callbacks
        /// bail out, cancels any pending hot swap and pauses the player.
        /// </summary>
        public void AbortPlayback()
        {
            IsEnd = true;
            AbortHotSwapInternal(disposePending: true);

            try
            {
                // Unsubscribing stops further commands from arriving. The player itself is only
                // paused here and stays assigned to MediaPlayer.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            }
            catch { }

            // Pausa para o áudio parar (evita áudio eterno ao fechar forçado)
            try { MediaPlayer?.SetPause(true); } catch { }
        }

        /// <summary>
        /// UI-side cleanup BEFORE the MediaPlayer is given to the background thread.
        /// Detaches VLC native callbacks so they stop firing while we dispose. IsEnd
        /// is already true at this point, so buffering/time updates are ignored anyway.
        /// </summary>
        void PrepareMediaPlayerForCloseOnUiThread()
        {
            if (MediaPlayer == null)
                return;
            try
            {
                MediaPlayer.Buffering -= MediaPlayer_Buffering;
                MediaPlayer.EndReached -= MediaPlayer_EndReached;
                MediaPlayer.Paused -= MediaPlayer_PlayingPaused;
                MediaPlayer.Playing -= MediaPlayer_PlayingPaused;
                MediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
                MediaPlayer.Muted -= MediaPlayer_MutedUnmuted;
                MediaPlayer.Unmuted -= MediaPlayer_MutedUnmuted;
                MediaPlayer.VolumeChanged -= MediaPlayer_VolumeChanged;
                MediaPlayer.Corked -= MediaPlayer_Corked;
                MediaPlayer.Uncorked -= MediaPlayer_Uncorked;
                MediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
            }
            catch { }

            // The captured reference keeps working even if MediaPlayer is cleared while the stop
            // task runs.
            var player = MediaPlayer;

            // Silence immediately, then stop off the UI thread with a bounded wait.
            try { player.SetPause(true); } catch { }

            try
            {
                // Stop runs on a thread-pool task and the UI thread waits at most 600 ms for it.
                // If it overruns, Closing carries on and the stop keeps running in the background.
                Task.Run(() => { try { player.Stop(); } catch { } }).Wait(TimeSpan.FromMilliseconds(600));
            }
            catch { }
        }

        /// <summary>
        /// Publishes the position in seconds on each VLC time tick, and also Duration when Length
        /// has changed. Example: Time 65000 ms gives CurTime 65.0. Positive times from the current
        /// foreground player also refresh _foregroundSecondsHint, which hot-swap alignment falls
        /// back on.
        /// </summary>
        void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
        {
            try
            {
                if (MediaPlayer == null || IsEnd)
                    return;
                TimeSpan currentTime = TimeSpan.FromMilliseconds(MediaPlayer.Time);
                double currentSeconds = currentTime.TotalSeconds;
                if (sender is MediaPlayer timePlayer &&
                    timePlayer == MediaPlayer &&
                    currentSeconds > 0)
                {
                    _foregroundSecondsHint = currentSeconds;
                }

                // duration starts at 0, so the first tick with a different Length publishes
                // Duration before CurTime.
                if (TimeSpan.FromMilliseconds(MediaPlayer.Length).TotalSeconds != duration)
                {
                    duration = TimeSpan.FromMilliseconds(MediaPlayer.Length).TotalSeconds;

                    _eventAggregator.GetEvent<MessageSentEvent>()
                    .Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                    {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "Duration", duration },
                    }));
                }

                _eventAggregator.GetEvent<MessageSentEvent>()
                    .Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                    {
                        { "VlcMediaPlayer", "TimeChanged" },
                        { "CurTime", currentSeconds },
                    }));
            }
            catch { }
        }

        /// <summary>
        /// Setting IsEnd before publishing makes the notification go out once. It also quiets the
        /// other handlers until a new Play.
        /// </summary>
        void MediaPlayer_EndReached(object sender, EventArgs e)
        {
            try
            {
                if (IsEnd)
                    return;
                IsEnd = true;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "EndReached" },
                    { "EndReached", null }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Set during the brief window after a successful hot-swap. The new MediaPlayer's
        /// initial Buffering callbacks should not flip PlayerView.IsBuffering back to true
        /// or the loading spinner would re-appear on the player screen after a smooth swap.
        /// </summary>
        bool _hotSwapIgnoreBuffering;

        /// <summary>
        /// While post-swap suppression is on, only full (100) buffering reports get through, so the
        /// view does not see the new player drop back into buffering. A full buffer also triggers
        /// the one-time track publication.
        /// </summary>
        void MediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            try
            {
                if (MediaPlayer == null || IsEnd)
                    return;
                if (_hotSwapIgnoreBuffering && e.Cache < 100f)
                    return;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "Buffering" },
                    { "Buffering", e.Cache }
                }));
                if (e.Cache >= 100f)
                    TryPublishTracksOnce();
            }
            catch { }
        }

        /// <summary>
        /// Playing and Paused share this handler. It reports IsPlaying, not which event fired.
        /// </summary>
        void MediaPlayer_PlayingPaused(object sender, EventArgs e)
        {
            try
            {
                if (MediaPlayer == null || IsEnd)
                    return;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "PlayingPaused" },
                    { "PlayingPaused", MediaPlayer.IsPlaying }
                }));

                // Playing means libvlc can read tracks reliably — surface subtitle/audio lists here too.
                if (MediaPlayer.IsPlaying)
                    TryPublishTracksOnce();
            }
            catch { }
        }

        /// <summary>
        /// Reset on each Play and on each committed swap, so each media gets one track-list
        /// publication.
        /// </summary>
        bool _tracksPublished;

        /// <summary>
        /// Publishes the media's track array the first time it can be read and is non-empty. An
        /// empty or unreadable array leaves the flag clear, so the next full buffer or Playing
        /// event tries again. The message reuses the TimeChanged tag with a Tracks entry.
        /// </summary>
        void TryPublishTracksOnce()
        {
            if (_tracksPublished || MediaPlayer?.Media == null || IsEnd)
                return;

            MediaTrack[] tracks = null;
            try
            {
                tracks = MediaPlayer.Media.Tracks;
            }
            catch
            {
                return;
            }

            if (tracks == null || tracks.Length == 0)
                return;

            _tracksPublished = true;

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "TimeChanged" },
                { "Tracks", tracks }
            }));
        }

        /// <summary>
        /// Ignored while a swap moves volume across, and for events from any object other than the
        /// current foreground player. A pending player's mute changes therefore do not reach the
        /// view.
        /// </summary>
        void MediaPlayer_MutedUnmuted(object sender, EventArgs e)
        {
            try
            {
                if (_ignoreVolumeEvents || MediaPlayer == null || IsEnd || sender != MediaPlayer)
                    return;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "MutedUnmuted" },
                    { "MutedUnmuted", MediaPlayer.Mute }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Uses the same swap and player filter as the mute handler. It reads Volume from the
        /// foreground player instead of the event args and drops negative readings.
        /// </summary>
        void MediaPlayer_VolumeChanged(object sender, MediaPlayerVolumeChangedEventArgs e)
        {
            try
            {
                if (_ignoreVolumeEvents || MediaPlayer == null || IsEnd)
                    return;
                if (sender is MediaPlayer sourcePlayer && sourcePlayer != MediaPlayer)
                    return;

                int volume = MediaPlayer.Volume;
                if (volume < 0)
                    return;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "VolumeChanged" },
                    { "VolumeChanged", volume }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Reports foreground errors only while playback is live; hot-swap errors go through
        /// PendingPlayer_EncounteredError instead.
        /// </summary>
        void MediaPlayer_EncounteredError(object sender, EventArgs e)
        {
            try
            {
                if (IsEnd)
                    return;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "VlcMediaPlayer", "EncounteredError" },
                    { "EncounteredError", null }
                }));
            }
            catch { }
        }

        void MediaPlayer_Corked(object sender, EventArgs e)
        {

        }

        void MediaPlayer_Uncorked(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Ticks every 250 ms on the dispatcher while a pending player exists. Each tick carries
        /// the token it was started with.
        /// </summary>
        DispatcherTimer _hotSwapPollTimer;
        /// <summary>
        /// The preloading player. Only the PendingPlayer_* handlers are attached until it is
        /// promoted.
        /// </summary>
        MediaPlayer _pendingPlayer;
        /// <summary>
        /// Generation counter for swaps. StartHotSwapAsync adopts the message's token, and
        /// AbortHotSwapInternal without keepToken and a committed swap increment it. Any poll tick,
        /// continuation or commit holding an older token then returns early.
        /// </summary>
        int _hotSwapToken;
        /// <summary>
        /// Whether the foreground was playing when the swap began. It decides pause versus play
        /// during alignment and after commit.
        /// </summary>
        bool _hotSwapWasPlaying;
        /// <summary>
        /// Start of polling; five minutes later without a commit, the swap fails.
        /// </summary>
        DateTime _pendingStartedAt;
        /// <summary>
        /// Set on the first committable poll, so the audio track is restored at most once per swap.
        /// </summary>
        bool _pendingAudioPrepared;
        /// <summary>
        /// Suppresses the mute and volume publications while SwapToPendingPlayer sets those values
        /// on the promoted player.
        /// </summary>
        bool _ignoreVolumeEvents;
        /// <summary>
        /// Set by the Vout callback once the pending player reports a video output.
        /// </summary>
        bool _pendingHasVout;
        /// <summary>
        /// Together with _pendingSeekCount and _pendingSeekFromSeconds, this records the single
        /// catch-up seek, so later polls can tell whether that seek has landed.
        /// </summary>
        DateTime? _pendingLastSeekUtc;
        int _pendingSeekCount;
        double _pendingSeekFromSeconds;
        /// <summary>
        /// Last positive foreground time. Alignment uses it when the player reads zero, fails, or
        /// is gone.
        /// </summary>
        double _foregroundSecondsHint;
        /// <summary>
        /// True while catch-up has boosted the rate or paused the pending player, so
        /// RestorePendingClock knows there is something to undo.
        /// </summary>
        bool _pendingClockAdjusted;
        /// <summary>
        /// When the current misalignment began. It is cleared once aligned or after alignment is
        /// abandoned.
        /// </summary>
        DateTime? _pendingAlignStarted;
        /// <summary>
        /// Limits RaisePendingHotSwapHwnd to one call per pending player.
        /// </summary>
        bool _pendingRaised;
        /// <summary>
        /// Whether the adjust filter is on for the current foreground player; a new or promoted
        /// player starts with it off.
        /// </summary>
        bool _videoAdjustEnabled;
        DispatcherTimer _brightnessApplyTimer;

        /// <summary>
        /// Builds and starts the pending player. The message's token is adopted at once and
        /// rechecked after every await. A newer HotSwapPlay, an abort or a close therefore drops
        /// this attempt and disposes what it created. Media is built on the thread pool, then the
        /// player, its handle and its audio routing are set up on the dispatcher. Polling takes
        /// over from there. Failures publish HotSwapFailed with the token.
        /// </summary>
        async Task StartHotSwapAsync(Dictionary<string, object> dic)
        {
            if (IsEnd)
                return;

            // An invalid URL is reported with the message's token and leaves _hotSwapToken
            // unchanged.
            if (dic.GetValueOrDefault("Uri") is not string path || string.IsNullOrWhiteSpace(path))
            {
                PublishHotSwapFailed(ReadHotSwapToken(dic), "Invalid video URL");
                return;
            }

            int token = _hotSwapToken = ReadHotSwapToken(dic);
            _hotSwapWasPlaying = dic.GetValueOrDefault("WasPlaying") is bool wasPlaying && wasPlaying;
            double seconds = ReadDouble(dic, "seconds");
            string rate = dic.GetValueOrDefault("rate") as string ?? "1";
            if (string.IsNullOrWhiteSpace(rate))
                rate = "1";
            // Parsed with the invariant culture. "1.25" gives 1.25, while "0", "-1" or "abc" give
            // 1.
            if (!float.TryParse(rate, NumberStyles.Float, CultureInfo.InvariantCulture, out _hotSwapRate) || _hotSwapRate <= 0f)
                _hotSwapRate = 1f;

            // A new quality switch supersedes any handshake that has not committed yet.
            // Release the previous preload before creating another full decoder.
            AbortHotSwapInternal(disposePending: true, keepToken: true);

            // keepToken is true in the abort above because _hotSwapToken now holds this attempt's
            // token, and incrementing it would cancel the attempt itself. Aborting before waiting
            // on the gate releases the old preload without delay.
            await _playGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsEnd || token != _hotSwapToken)
                    return;

                await EnsureMediaPlayerAsync().ConfigureAwait(false);

                if (IsEnd || token != _hotSwapToken || _libVLC == null || MediaPlayer == null)
                {
                    PublishHotSwapFailed(token, "Player not ready");
                    return;
                }

                // http and https URIs open as locations; anything else opens as a file path.
                bool isNetwork = Uri.TryCreate(path, UriKind.Absolute, out var u) &&
                    (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
                FromType fromType = isNetwork ? FromType.FromLocation : FromType.FromPath;

                var media = await Task.Run(() =>
                {
                    var m = new Media(_libVLC, path, fromType);
                    // Example: seconds 42.5 adds ":start-time=42.5" in invariant format; zero or
                    // negative seconds add no start time.
                    if (seconds > 0)
                        m.AddOption($":start-time={seconds.ToString(CultureInfo.InvariantCulture)}");
                    m.AddOption($":rate={rate}");
                    return m;
                }).ConfigureAwait(false);

                if (IsEnd || token != _hotSwapToken)
                {
                    try { media.Dispose(); } catch { }
                    return;
                }

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (IsEnd || token != _hotSwapToken || _libVLC == null || MediaPlayer == null)
                    {
                        try { media.Dispose(); } catch { }
                        return;
                    }

                    try
                    {
                        // The foreground's audio track and volume are captured now, before the new
                        // player exists, so they can be carried over.
                        _pendingPreservedAudioTrack = MediaPlayer.AudioTrack;
                    }
                    catch
                    {
                        _pendingPreservedAudioTrack = -1;
                    }

                    try
                    {
                        // A Volume in the message wins over the foreground player's current
                        // volume.
                        _pendingOldVolume = ReadVolume(dic, MediaPlayer.Volume);
                    }
                    catch
                    {
                        _pendingOldVolume = ReadVolume(dic, 100);
                    }

                    // The pending player shares LibVLC and copies the hardware-decoding setting.
                    // Its alignment state is reset so nothing from an earlier swap carries over.
                    var pending = new MediaPlayer(_libVLC)
                    {
                        Mute = false,
                        EnableHardwareDecoding = MediaPlayer.EnableHardwareDecoding
                    };
                    pending.EncounteredError += PendingPlayer_EncounteredError;
                    pending.Playing += PendingPlayer_Playing;
                    pending.Vout += PendingPlayer_Vout;
                    _pendingPlayer = pending;
                    _pendingHasVout = false;
                    _pendingLastSeekUtc = null;
                    _pendingSeekCount = 0;
                    _pendingSeekFromSeconds = 0;
                    _pendingClockAdjusted = false;
                    _pendingAlignStarted = null;
                    _pendingRaised = false;

                    // Set the Hwnd *before* Media is assigned and playing.
                    try
                    {
                        // A zero handle is treated as failure. The catch disposes the media,
                        // discards the pending player and its handle, and reports failure.
                        var pendingHwnd = CreatePendingHotSwapHwnd?.Invoke() ?? IntPtr.Zero;
                        if (pendingHwnd == IntPtr.Zero)
                            throw new InvalidOperationException("pending hwnd is zero");

                        pending.Hwnd = pendingHwnd;
                    }
                    catch
                    {
                        try { media.Dispose(); } catch { }
                        DiscardPendingPlayer();
                        PublishHotSwapFailed(token, "Preview surface failed");
                        return;
                    }

                    // Audio routing happens before Media is assigned and Play is called; polling
                    // decides when to commit.
                    IsolatePendingAudio(pending);
                    pending.Media = media;
                    pending.Play();

                    StartHotSwapPollTimer(token);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Exceptions from media creation or dispatching are reported with this attempt's
                // token.
                PublishHotSwapFailed(token, ex.Message);
            }
            finally
            {
                // The gate is released on every path, including the early returns, so the next
                // play or swap can proceed.
                _playGate.Release();
            }
        }

        /// <summary>
        /// Replaces any earlier poll timer and records the start time that the five-minute limit
        /// counts from.
        /// </summary>
        void StartHotSwapPollTimer(int token)
        {
            StopHotSwapPollTimer();
            _pendingStartedAt = DateTime.UtcNow;
            _hotSwapPollTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _hotSwapPollTimer.Tick += (_, _) => PollPendingHotSwap(token);
            _hotSwapPollTimer.Start();
        }

        void StopHotSwapPollTimer()
        {
            try
            {
                if (_hotSwapPollTimer != null)
                {
                    _hotSwapPollTimer.Stop();
                    _hotSwapPollTimer = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// One step of the commit decision. A stale token or missing pending player stops polling,
        /// and a timeout or VLC Error fails the swap. Opening and Stopped just wait. Otherwise the
        /// player must be Playing or Paused and presenting. Then, in order, the audio track is
        /// restored once, the clock is aligned, and readiness must accept the sample before
        /// committing.
        /// </summary>
        void PollPendingHotSwap(int token)
        {
            if (token != _hotSwapToken || IsEnd)
            {
                StopHotSwapPollTimer();
                return;
            }

            MediaPlayer pending = _pendingPlayer;
            if (pending == null)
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
                VLCState state = pending.State;
                if (state == VLCState.Error)
                {
                    StopHotSwapPollTimer();
                    PublishHotSwapFailed(token, "VLC playback error");
                    AbortHotSwapInternal(disposePending: true, keepToken: true);
                    return;
                }

                // Buffering, Ended and other states fall through to the committable check below,
                // which rejects them and resets readiness.
                if (state == VLCState.Opening ||
                    state == VLCState.Stopped)
                {
                    return;
                }

                bool committable = (state == VLCState.Playing || state == VLCState.Paused) &&
                                   PendingDidStartPresenting(pending, state);
                if (!committable)
                {
                    _pendingReadiness.Reset();
                    return;
                }

                if (!_pendingAudioPrepared)
                {
                    _pendingAudioPrepared = true;
                    // If the track differs, it is switched and this poll ends, so readiness is
                    // measured only after the switch.
                    if (_pendingPreservedAudioTrack >= 0 && pending.AudioTrack != _pendingPreservedAudioTrack)
                    {
                        pending.SetAudioTrack(_pendingPreservedAudioTrack);
                        _pendingReadiness.Reset();
                        return;
                    }
                }

                // True means alignment changed the player or is still waiting, so readiness starts
                // over.
                if (CatchUpPendingToForeground(pending))
                {
                    _pendingReadiness.Reset();
                    return;
                }

                // Observe receives the current time, the pending position, whether it is playing
                // and the base rate; false waits for the next tick.
                if (!_pendingReadiness.Observe(DateTime.UtcNow, PendingSeconds(pending), pending.State == VLCState.Playing, _hotSwapRate))
                    return;

                StopHotSwapPollTimer();
                SwapToPendingPlayer(token);
            }
            catch { }
        }

        /// <summary>
        /// A Vout event counts as presenting. Without one, a Playing player with a positive
        /// position counts too, and a Paused player does not.
        /// </summary>
        bool PendingDidStartPresenting(MediaPlayer pending, VLCState state)
        {
            if (state == VLCState.Error || state == VLCState.Stopped || state == VLCState.Ended || state == VLCState.Opening)
                return false;
            // A video surface means the decoder produced its first frame.
            if (_pendingHasVout)
                return true;
            return state == VLCState.Playing && PendingSeconds(pending) > 0;
        }

        /// <summary>Route the preloading player to a separate audio output and silence it.</summary>
        static void IsolatePendingAudio(MediaPlayer pending)
        {
            // Tries the directsound output first, then waveout. Only when one is accepted is the
            // player muted and its volume set to 0.
            bool routed = false;
            try
            {
                routed = pending.SetAudioOutput("directsound");
            }
            catch { }

            if (!routed)
            {
                try
                {
                    routed = pending.SetAudioOutput("waveout");
                }
                catch { }
            }

            if (!routed)
                return;

            try { pending.Mute = true; } catch { }
            try { pending.Volume = 0; } catch { }
        }

        /// <summary>
        /// Brings the pending stream in line with the foreground. While it runs ahead it is held
        /// paused; if it starts behind it is seeked to the foreground timestamp exactly once and
        /// then sped up. Gives up aligning after a few seconds and lets the swap proceed.
        /// </summary>
        bool CatchUpPendingToForeground(MediaPlayer pending)
        {
            // While a seek is in flight, reports busy without measuring lag. That holds while the
            // pending position is within 0.4 s of where it was at the seek and less than 2 s have
            // passed. Example: a seek issued at 10.0 s with a poll 0.5 s later at 10.2 s returns
            // true; a poll at 58.0 s goes on to measure lag.
            if (_pendingLastSeekUtc.HasValue &&
                Math.Abs(PendingSeconds(pending) - _pendingSeekFromSeconds) <= 0.4 &&
                (DateTime.UtcNow - _pendingLastSeekUtc.Value).TotalSeconds < 2.0)
                return true;

            // Lag is foreground minus pending seconds, so positive means the pending player is
            // behind. Within ±1.5 s counts as aligned. After 8 s of misalignment, alignment is
            // abandoned and the swap proceeds. Example: foreground at 100 s and pending at 97 s
            // give a lag of 3.
            const double deadZone = 1.5;
            const double realignSeconds = 8.0;
            double lag = PendingLagSeconds(pending);

            if (lag >= -deadZone && lag <= deadZone)
            {
                RestorePendingClock(pending);
                _pendingAlignStarted = null;
                return false;
            }

            _pendingAlignStarted ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _pendingAlignStarted.Value).TotalSeconds >= realignSeconds)
            {
                RestorePendingClock(pending);
                _pendingAlignStarted = null;
                return false;
            }

            if (lag > deadZone)
            {
                // Seek only once; repeated seeks would cause visible jumps.
                if (_pendingSeekCount == 0)
                {
                    const double seekLead = 0.3;
                    SeekPendingToLive(pending, seekLead);
                    _pendingLastSeekUtc = DateTime.UtcNow;
                    _pendingSeekCount = 1;
                    return true;
                }

                // Run faster than the foreground until it catches up.
                try { pending.SetPause(false); } catch { }
                // Example: with base rate 1, a lag of 5 s runs the pending player at 2.5x, and a
                // lag of 3 s at 1.8x.
                float boost = lag > 4.0 ? 2.5f : 1.8f;
                try { pending.SetRate(_hotSwapRate * boost); } catch { }
                _pendingClockAdjusted = true;
                return true;
            }

            // Reached only when the lag is below -1.5, meaning the pending player is ahead. Its
            // rate returns to base, and it is paused only when the foreground was playing.
            try { pending.SetRate(_hotSwapRate); } catch { }
            if (_hotSwapWasPlaying)
            {
                try { pending.SetPause(true); } catch { }
                _pendingClockAdjusted = true;
            }
            return true;
        }

        /// <summary>Put the candidate back on normal rate and playback after alignment.</summary>
        void RestorePendingClock(MediaPlayer pending)
        {
            // Does nothing unless catch-up changed the rate or pause state, so a player that was
            // never adjusted is left alone.
            if (!_pendingClockAdjusted)
                return;

            try { pending.SetRate(_hotSwapRate); } catch { }
            if (_hotSwapWasPlaying)
            {
                try { pending.SetPause(false); } catch { }
            }
            _pendingClockAdjusted = false;
        }

        double PendingLagSeconds(MediaPlayer pending)
        {
            return CurrentForegroundSeconds() - PendingSeconds(pending);
        }

        /// <summary>Best-known foreground timestamp, including teardown races after the VM&apos;s
        /// MediaPlayer property has already been cleared.</summary>
        double CurrentForegroundSeconds()
        {
            // Example: a foreground Time of 125400 returns 125.4 and refreshes the hint. A Time of
            // 0, a failed read or a missing player returns the last hint, or 0 if there is none.
            try
            {
                if (MediaPlayer != null)
                {
                    double value = MediaPlayer.Time / 1000.0;
                    if (!double.IsNaN(value) && value > 0)
                    {
                        _foregroundSecondsHint = value;
                        return value;
                    }
                }
            }
            catch { }

            return _foregroundSecondsHint > 0 ? _foregroundSecondsHint : 0;
        }

        /// <summary>
        /// Nonpositive or unreadable times return 0, so a pending player that has not started
        /// counts as being at the beginning.
        /// </summary>
        static double PendingSeconds(MediaPlayer pending)
        {
            try
            {
                double value = pending.Time / 1000.0;
                if (!double.IsNaN(value) && value > 0)
                    return value;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Skips the seek when the foreground time is unknown. Example: foreground at 60.0 s and
        /// playing, with lead 0.3, seeks to 60300 ms; a paused foreground gives 60000 ms. The
        /// pending position before the seek is saved for the in-flight check.
        /// </summary>
        void SeekPendingToLive(MediaPlayer pending, double lead)
        {
            double foregroundSeconds = CurrentForegroundSeconds();
            if (foregroundSeconds <= 0)
                return;

            // A playing foreground keeps moving, so aim slightly ahead of it.
            if (_hotSwapWasPlaying)
                foregroundSeconds += lead;

            _pendingSeekFromSeconds = PendingSeconds(pending);
            try { pending.Time = (long)(foregroundSeconds * 1000); }
            catch { }
        }

        /// <summary>
        /// Commits the swap. The token is bumped first so nothing else for this swap runs again.
        /// Handlers come off both players, and the view's handle callbacks run as raise, detach,
        /// then commit. The pending player then becomes MediaPlayer with foreground handlers and
        /// inherits volume, mute, rate and play state. HotSwapReady carries the original token.
        /// </summary>
        void SwapToPendingPlayer(int token)
        {
            if (token != _hotSwapToken || IsEnd)
                return;

            MediaPlayer pending = _pendingPlayer;
            if (pending == null || ReferenceEquals(pending, MediaPlayer))
                return;

            ++_hotSwapToken;
            StopHotSwapPollTimer();

            MediaPlayer old = MediaPlayer;
            int oldVolume = _pendingOldVolume;
            bool oldMute = false;
            try
            {
                if (old != null)
                {
                    // The old player's live volume, clamped to 0..200, is preferred; a negative
                    // reading keeps the volume captured at swap start.
                    if (old.Volume >= 0)
                        oldVolume = Math.Clamp(old.Volume, 0, 200);
                    oldMute = old.Mute;
                }
            }
            catch { }

            bool wasPlaying = _hotSwapWasPlaying;
            // Volume and mute are set on the new player below. These flags keep the resulting
            // events, and the new player's early partial buffering, from reaching the view.
            _ignoreVolumeEvents = true;
            _hotSwapIgnoreBuffering = true;

            try
            {
                if (old != null && !ReferenceEquals(old, pending))
                {
                    // Silence the old player without freezing the UI thread.
                    try { DetachPlayerEvents(old); } catch { }
                    try { old.Mute = true; } catch { }
                    // Do not call old.Stop() here — DisposePlayerLater handles stop and dispose.
                }

                // Removing the PendingPlayer handlers means its error, Playing and Vout callbacks
                // stop once it becomes the foreground player.
                try { DetachPlayerEvents(pending); } catch { }

                if (!_pendingRaised)
                {
                    try { RaisePendingHotSwapHwnd?.Invoke(); }
                    catch { }
                    _pendingRaised = true;
                }

                try { DetachForegroundVideoView?.Invoke(); }
                catch { }

                try { CommitPendingHotSwapHwnd?.Invoke(); }
                catch { }

                // _pendingPlayer is cleared before MediaPlayer is replaced, so a later
                // DiscardPendingPlayer finds nothing to dispose.
                _pendingPlayer = null;
                _tracksPublished = false;
                MediaPlayer = pending;
                // The new foreground player starts with the video adjust filter off.
                _videoAdjustEnabled = false;
                _appliedBrightness = float.NaN;

                AttachForegroundEvents(pending);

                // Each setting is guarded separately, so one failing call does not skip the play
                // or pause decision below.
                try { pending.Volume = oldVolume; } catch { }
                try { pending.Mute = oldMute; } catch { }
                try { pending.SetRate(_hotSwapRate); } catch { }
                if (wasPlaying)
                {
                    try { pending.Play(); } catch { }
                }
                else
                {
                    try { pending.SetPause(true); } catch { }
                }

                // The old player is only muted and detached at this point. DisposePlayerLater
                // stops and disposes it 400 ms later on the thread pool.
                if (old != null && !ReferenceEquals(old, pending))
                    DisposePlayerLater(old);
            }
            finally
            {
                _ignoreVolumeEvents = false;
                // Volume events resume immediately, while buffering suppression lasts about 2.5 s
                // longer through a fire-and-forget delay.
                _ = ClearHotSwapIgnoreBufferingLater();
            }

            // Not awaited; the handle recycling happens about 800 ms later on the dispatcher.
            RecycleRetiredHotSwapHwndLater();

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "HotSwapReady" },
                { "HotSwapToken", token },
                { "PlayingPaused", wasPlaying },
                { "Volume", oldVolume },
                { "Mute", oldMute }
            }));

            // _tracksPublished was cleared above, so the new media's tracks are published here if
            // they can already be read.
            TryPublishTracksOnce();
        }

        void PendingPlayer_Playing(object sender, EventArgs e)
        {
            // State polling decides readiness; nothing is published from this native callback.
        }

        void PendingPlayer_Vout(object sender, MediaPlayerVoutEventArgs e)
        {
            // A count above zero means at least one video output exists, which
            // PendingDidStartPresenting accepts as presenting.
            if (e.Count > 0)
                _pendingHasVout = true;
        }

        void PendingPlayer_EncounteredError(object sender, EventArgs e)
        {
            // Fails the swap under whatever token is current, then discards the pending player
            // while keeping that token.
            int token = _hotSwapToken;
            PublishHotSwapFailed(token, "VLC playback error");
            AbortHotSwapInternal(disposePending: true, keepToken: true);
        }

        /// <summary>
        /// Resets readiness and the audio-restore flag and stops polling. Without keepToken it also
        /// bumps the token, which invalidates any in-flight StartHotSwapAsync. disposePending also
        /// discards the pending player and its handle.
        /// </summary>
        void AbortHotSwapInternal(bool disposePending, bool keepToken = false)
        {
            _pendingReadiness.Reset();
            _pendingAudioPrepared = false;
            StopHotSwapPollTimer();
            if (!keepToken)
                ++_hotSwapToken;

            if (disposePending)
                DiscardPendingPlayer();
        }

        /// <summary>
        /// Clears every pending field and tells the view to drop the preload handle. Unless the
        /// pending player is the foreground one, it is then detached, muted and scheduled for
        /// disposal.
        /// </summary>
        void DiscardPendingPlayer()
        {
            MediaPlayer pending = _pendingPlayer;
            _pendingPlayer = null;
            _pendingHasVout = false;
            _pendingLastSeekUtc = null;
            _pendingSeekCount = 0;
            _pendingSeekFromSeconds = 0;
            _pendingClockAdjusted = false;
            _pendingAlignStarted = null;
            _pendingRaised = false;
            try { DiscardPendingHotSwapHwnd?.Invoke(); }
            catch { }

            if (pending == null || ReferenceEquals(pending, MediaPlayer))
                return;

            try { DetachPlayerEvents(pending); } catch { }
            try { pending.Mute = true; } catch { }
            DisposePlayerLater(pending);
        }

        /// <summary>
        /// Same handler set that MediaPlayerLoadCoreAsync attaches to the first player;
        /// PrepareMediaPlayerForCloseOnUiThread and DetachPlayerEvents remove it.
        /// </summary>
        void AttachForegroundEvents(MediaPlayer player)
        {
            player.Buffering += MediaPlayer_Buffering;
            player.EndReached += MediaPlayer_EndReached;
            player.Paused += MediaPlayer_PlayingPaused;
            player.Playing += MediaPlayer_PlayingPaused;
            player.TimeChanged += MediaPlayer_TimeChanged;
            player.Muted += MediaPlayer_MutedUnmuted;
            player.Unmuted += MediaPlayer_MutedUnmuted;
            player.VolumeChanged += MediaPlayer_VolumeChanged;
            player.Corked += MediaPlayer_Corked;
            player.Uncorked += MediaPlayer_Uncorked;
            player.EncounteredError += MediaPlayer_EncounteredError;
        }

        /// <summary>
        /// Removes both the foreground and pending handler sets, each under its own try, so one
        /// call serves either kind of player.
        /// </summary>
        void DetachPlayerEvents(MediaPlayer player)
        {
            try { player.Buffering -= MediaPlayer_Buffering; } catch { }
            try { player.EndReached -= MediaPlayer_EndReached; } catch { }
            try { player.Paused -= MediaPlayer_PlayingPaused; } catch { }
            try { player.Playing -= MediaPlayer_PlayingPaused; } catch { }
            try { player.Playing -= PendingPlayer_Playing; } catch { }
            try { player.TimeChanged -= MediaPlayer_TimeChanged; } catch { }
            try { player.Muted -= MediaPlayer_MutedUnmuted; } catch { }
            try { player.Unmuted -= MediaPlayer_MutedUnmuted; } catch { }
            try { player.VolumeChanged -= MediaPlayer_VolumeChanged; } catch { }
            try { player.Corked -= MediaPlayer_Corked; } catch { }
            try { player.Uncorked -= MediaPlayer_Uncorked; } catch { }
            try { player.EncounteredError -= MediaPlayer_EncounteredError; } catch { }
            try { player.EncounteredError -= PendingPlayer_EncounteredError; } catch { }
            try { player.Vout -= PendingPlayer_Vout; } catch { }
        }

        /// <summary>
        /// Waits 800 ms off the UI thread, then invokes the callback on the dispatcher; exceptions
        /// are swallowed.
        /// </summary>
        async Task RecycleRetiredHotSwapHwndLater()
        {
            try
            {
                // Give the previous VideoView time to clear its native child before reuse.
                await Task.Delay(800).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try { RecycleRetiredHotSwapHwnd?.Invoke(); }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Clears the flag about 2.5 s after the swap, on whichever thread the delay resumes on.
        /// </summary>
        async Task ClearHotSwapIgnoreBufferingLater()
        {
            try
            {
                await Task.Delay(2500).ConfigureAwait(false);
            }
            catch { }
            _hotSwapIgnoreBuffering = false;
        }

        /// <summary>
        /// Fire-and-forget. After 400 ms on the thread pool, it stops the player, disposes and
        /// detaches its media, then disposes the player, each step independent.
        /// </summary>
        static void DisposePlayerLater(MediaPlayer player)
        {
            if (player == null)
                return;

            // Stop and dispose off the UI thread after a short delay.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(400).ConfigureAwait(false); }
                catch { }
                try { player.Stop(); } catch { }
                try { player.Media?.Dispose(); } catch { }
                try { player.Media = null; } catch { }
                try { player.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// A null reason is sent as an empty string, so the Reason entry is always a string.
        /// </summary>
        void PublishHotSwapFailed(int token, string reason)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "VlcMediaPlayer", "HotSwapFailed" },
                { "HotSwapToken", token },
                { "Reason", reason ?? string.Empty }
            }));
        }

        /// <summary>
        /// Missing, null or unconvertible tokens read as 0. Example: "7" and 7L both give 7.
        /// </summary>
        static int ReadHotSwapToken(Dictionary<string, object> dic)
        {
            if (!dic.TryGetValue("HotSwapToken", out object o) || o == null)
                return 0;
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Missing, null or unconvertible values read as 0. Example: "42.5" gives 42.5 under the
        /// invariant culture.
        /// </summary>
        static double ReadDouble(Dictionary<string, object> dic, string key)
        {
            if (!dic.TryGetValue(key, out object o) || o == null)
                return 0;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Runs under _playGate alongside swap setup. It ensures a player exists, builds Media on
        /// the thread pool with the given options, and swaps it in on the dispatcher. IsEnd is
        /// rechecked after each await, so a close in between disposes the new Media instead of
        /// playing it. Errors are swallowed, so a failed play publishes nothing beyond the earlier
        /// buffering notice.
        /// </summary>
        async Task PlayMediaAsync(string path, string[] options)
        {
            await _playGate.WaitAsync().ConfigureAwait(false);
            try
            {
                {
                    await EnsureMediaPlayerAsync().ConfigureAwait(false);

                    if (MediaPlayer == null || _libVLC == null || IsEnd)
                        return;

                    bool isNetwork = Uri.TryCreate(path, UriKind.Absolute, out var u) &&
                        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
                    FromType fromType = isNetwork ? FromType.FromLocation : FromType.FromPath;

                    var media = await Task.Run(() =>
                    {
                        var m = new Media(_libVLC, path, fromType);
                        foreach (string opt in options)
                            m.AddOption(opt);
                        return m;
                    }).ConfigureAwait(false);

                    if (IsEnd)
                    {
                        try { media.Dispose(); } catch { }
                        return;
                    }

                    var dispatcher = System.Windows.Application.Current.Dispatcher;
                    await dispatcher.InvokeAsync(() =>
                    {
                        if (IsEnd || MediaPlayer == null)
                        {
                            try { media.Dispose(); } catch { }
                            return;
                        }

                        try
                        {
                            // Any current media is stopped and disposed before the new one is
                            // assigned; failures here do not prevent the assignment.
                            if (MediaPlayer.Media != null)
                            {
                                MediaPlayer.Stop();
                                MediaPlayer.Media.Dispose();
                                MediaPlayer.Media = null;
                            }
                        }
                        catch { }

                        MediaPlayer.Media = media;
                        MediaPlayer.Play();
                    }, DispatcherPriority.Background);

                    // Not awaited; asks the window for focus at Input priority once playback has
                    // been started.
                    _ = dispatcher.InvokeAsync(() =>
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                        {
                            { "Focus", null }
                        }));
                    }, DispatcherPriority.Input);
                }
            }
            catch { }
            finally
            {
                _playGate.Release();
            }
        }

        /// <summary>
        /// Creates LibVLC and the MediaPlayer once the window has loaded.
        /// Concurrent callers share a single load task.
        /// </summary>
        Task EnsureMediaPlayerAsync()
        {
            if (MediaPlayer != null && _libVLC != null)
                return Task.CompletedTask;

            // Double-checked. Once both exist, the fast path skips the lock; inside it, the
            // existing task is reused, so concurrent callers share one load.
            lock (_mediaPlayerLoadLock)
            {
                if (MediaPlayer != null && _libVLC != null)
                    return Task.CompletedTask;

                _mediaPlayerLoadTask ??= MediaPlayerLoadCoreAsync();
                return _mediaPlayerLoadTask;
            }
        }

        /// <summary>
        /// Polls every 50 ms, up to 300 times, for the window to load, and gives up if it never
        /// does or the view model ends. LibVLC is built on the thread pool, then the player is
        /// created and wired on the dispatcher. If closing started or an instance already exists,
        /// the new LibVLC is disposed. A run ending with no player clears the shared task.
        /// </summary>
        async Task MediaPlayerLoadCoreAsync()
        {
            const int MaxWaitMs = 15000;
            for (int waitMs = 0; !IsLoaded && !IsEnd && waitMs < MaxWaitMs; waitMs += 50)
                await Task.Delay(50).ConfigureAwait(false);

            if (!IsLoaded || IsEnd)
            {
                lock (_mediaPlayerLoadLock)
                    _mediaPlayerLoadTask = null;
                return;
            }

            LibVLC lib = null;
            try
            {
                lib = await Task.Run(() => new LibVLC()).ConfigureAwait(false);
            }
            catch
            {
                lock (_mediaPlayerLoadLock)
                    _mediaPlayerLoadTask = null;
                return;
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsEnd)
                {
                    try { lib.Dispose(); } catch { }
                    return;
                }
                if (_libVLC != null || MediaPlayer != null)
                {
                    try { lib.Dispose(); } catch { }
                    return;
                }

                _libVLC = lib;
                _videoAdjustEnabled = false;
                _appliedBrightness = float.NaN;
                MediaPlayer = new MediaPlayer(_libVLC) { Mute = false };
                MediaPlayer.Buffering += MediaPlayer_Buffering;
                MediaPlayer.EndReached += MediaPlayer_EndReached;
                MediaPlayer.Paused += MediaPlayer_PlayingPaused;
                MediaPlayer.Playing += MediaPlayer_PlayingPaused;
                MediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
                MediaPlayer.Muted += MediaPlayer_MutedUnmuted;
                MediaPlayer.Unmuted += MediaPlayer_MutedUnmuted;
                MediaPlayer.VolumeChanged += MediaPlayer_VolumeChanged;
                MediaPlayer.Corked += MediaPlayer_Corked;
                MediaPlayer.Uncorked += MediaPlayer_Uncorked;
                MediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
            }, DispatcherPriority.Background);

            if (MediaPlayer == null)
            {
                lock (_mediaPlayerLoadLock)
                    _mediaPlayerLoadTask = null;
            }
        }

        /// <summary>
        /// Installs a system-wide keyboard hook, so key presses arrive even when another window has
        /// focus; Unsubscribe on Unloaded disposes it.
        /// </summary>
        private void Subscribe()
        {
            m_GlobalHook = Hook.GlobalEvents();
            m_GlobalHook.KeyDownTxt += M_GlobalHook_KeyDownTxt;
        }

        public void Unsubscribe()
        {
            m_GlobalHook.KeyDownTxt -= M_GlobalHook_KeyDownTxt;
            m_GlobalHook.Dispose();
        }

        private IKeyboardMouseEvents m_GlobalHook;

        /// <summary>
        /// Emergency close is checked before the enable-keys setting, so it works with shortcuts
        /// off. With the global-keyboard setting every key is handled. Otherwise a key counts only
        /// when the helper reports the player window as foreground and focus is not in a text, rich
        /// text or password box.
        /// </summary>
        private void M_GlobalHook_KeyDownTxt(object sender, KeyDownTxtEventArgs e)
        {
            if (TryHandleEmergencyClose(e))
                return;

            if (!App.GlobalVariable.SettingConstant.IsEnableKeys)
                return;

            if (App.GlobalVariable.SettingConstant.IsGlobalKeyboard)
            {
                // KeyValue is the Windows Forms virtual-key code, converted here to a WPF Key.
                KeyHandle(System.Windows.Input.KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue));
                return;
            }

            // Only accept shortcuts when our player window is actually in the foreground.
            if (!User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle))
                return;

            if (Keyboard.FocusedElement is TextBox or RichTextBox or System.Windows.Controls.PasswordBox)
                return;

            KeyHandle(System.Windows.Input.KeyInterop.KeyFromVirtualKey(e.KeyEvent.KeyValue));
        }

        /// <summary>
        /// Matches Ctrl+Shift+W without Alt. Unless the global-keyboard setting is on, the player
        /// window must also be reported foreground or topmost. It then clears topmost, publishes
        /// ForceClose and posts a close to the handle. Returning true stops normal handling, and
        /// any exception returns false so normal handling continues.
        /// </summary>
        bool TryHandleEmergencyClose(KeyDownTxtEventArgs e)
        {
            try
            {
                var ev = e.KeyEvent;
                if (!(ev.Control && ev.Shift && !ev.Alt && ev.KeyCode == System.Windows.Forms.Keys.W))
                    return false;

                bool foreground = User32Class.IsForegroundUnderTopLevelWindow(PlayerWindowHandle);
                bool topMost = User32Class.IsWindowTopMost(PlayerWindowHandle);
                if (!App.GlobalVariable.SettingConstant.IsGlobalKeyboard && !foreground && !topMost)
                    return false;

                User32Class.ClearWindowTopMost(PlayerWindowHandle);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>()
                {
                    { "ForceClose", null }
                }));
                User32Class.PostClose(PlayerWindowHandle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Escape leaves Maximized regardless of the shortcut table. Other keys are combined with
        /// held Ctrl, Alt and Shift, in that order and as left variants, then compared as JSON to
        /// each titled shortcut's Keys. Example: holding Ctrl and pressing Right builds [LeftCtrl,
        /// Right], which matches only a shortcut whose Keys serialise identically, order included.
        /// </summary>
        private void KeyHandle(System.Windows.Input.Key key)
        {
            try
            {
                if (MediaPlayer == null || IsEnd)
                    return;

                if (key == Key.Escape && WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                    {
                        { "IsFocusMode", false },
                        { "WindowState", WindowState.Normal }
                    }));
                    return;
                }

                // Key.LeftShift through Key.RightAlt are the six modifier keys, so a modifier
                // pressed alone triggers nothing.
                if (key < Key.LeftShift || key > Key.RightAlt)
                {
                    var modiferKeys = new List<Key>();

                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        modiferKeys.Add(Key.LeftCtrl);

                    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                        modiferKeys.Add(Key.LeftAlt);

                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        modiferKeys.Add(Key.LeftShift);

                    modiferKeys.Add(key);

                    var shortcutKeys = App.GlobalVariable.SettingConstant.ShortcutKeys;

                    if (shortcutKeys != null)
                    {
                        var serializedKeys = JsonConvert.SerializeObject(modiferKeys);

                        // Play/Pause toggles through Pause(), the volume shortcuts step by 10, and
                        // the seek shortcuts move 10 seconds under monitor.
                        if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Play/Pause")?.Keys))
                            MediaPlayer?.Pause();
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Up")?.Keys))
                        {
                            if (MediaPlayer != null)
                                MediaPlayer.Volume += 10;
                        }
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Volume Down")?.Keys))
                        {
                            if (MediaPlayer != null)
                                MediaPlayer.Volume -= 10;
                        }
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Fast Forward")?.Keys))
                        {
                            lock (monitor)
                                if (MediaPlayer != null)
                                    MediaPlayer.Time += 10000;
                        }
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Rewind")?.Keys))
                        {
                            lock (monitor)
                                if (MediaPlayer != null)
                                    MediaPlayer.Time -= 10000;
                        }
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Full Screen")?.Keys))
                        {
                            // Full Screen only maximizes from Normal and Exit Full Screen only
                            // restores from Maximized; a minimized window is left alone.
                            if (WindowState == WindowState.Normal)
                                WindowState = WindowState.Maximized;
                        }
                        else if (serializedKeys == JsonConvert.SerializeObject(shortcutKeys.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Keys))
                        {
                            if (WindowState == WindowState.Maximized)
                                WindowState = WindowState.Normal;
                        }

                        // Published after every non-modifier key, matched or not, whenever a
                        // shortcut table exists.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                        {
                            { "IsFocusMode", false }
                        }));
                    }
                }
            }
            catch { }
        }
    }
}
