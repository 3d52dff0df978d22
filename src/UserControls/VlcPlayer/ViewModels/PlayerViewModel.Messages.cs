/*
 * Handles the keyed messages that reach this player view model and acts on the first key that
 * matches, in a fixed order. Player-engine events (position ticks, buffering, mute, play/pause,
 * volume, end, error, quality hot-swap results, Flyleaf open completion) update the shared
 * MediaPlayerSwitch state, the context menu and the periodic server reports. Play requests pick a
 * source: a downloaded file, a matching local download, an HLS stream, or a list entry by
 * remembered quality. They then publish a Play command to the window view model, followed by
 * title, quality and subtitle messages. Setting messages are stored in MediaPlayerSwitch and
 * forwarded to the window view model, Close unsubscribes the handler, and any exception raised
 * before the first await returns is logged instead of escaping.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using LiveCharts.Wpf;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Views;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MessageBox = HandyControl.Controls.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        #region OnMessageReceived

        /// <summary>
        /// Branches on which key the dictionary holds, as one if/else-if chain, so a message
        /// carrying several keys is handled only by the first branch in this order. For example, a
        /// dictionary with both "MediaPlay" and "VideoInfo" takes the MediaPlay path and never
        /// reaches the VideoInfo branch. Being async void, the method returns to the publisher at
        /// its first await, and each early return below ends the whole message, not only the
        /// current branch.
        /// </summary>
        private async void OnMessageReceived(KeyDictionary message)
        {
            // Everything runs inside this try, so a bad cast or a failed call in any branch is
            // logged at the bottom and goes no further. Code inside ContinueWith callbacks and
            // dispatcher lambdas runs later and is not covered by this catch.
            try
            {
                // A null message or a null Value makes the handler do nothing.
                var dictionary = message?.Value;
                if (dictionary != null)
                {
                    #region VlcMediaPlayer事件
                    // Engine events carry the event name as the value of "VlcMediaPlayer", with
                    // their data under other keys. Each sub-branch compares the name with Equals,
                    // and "?? false" turns a null value into no match.
                    if (dictionary.ContainsKey("VlcMediaPlayer"))
                    {
                        // TimeChanged arrives on every position tick, so this is the busiest path.
                        // It stores the duration, throttles the slider update, syncs subtitles,
                        // clears the end/error flags, sends a progress report every five minutes,
                        // runs the device check and loads the track list when one is attached.
                        if (dictionary["VlcMediaPlayer"]?.Equals("TimeChanged") ?? false)
                        {
                            // Duration is in seconds. The pattern needs a boxed double, so an int
                            // or float value leaves MediaLength unchanged.
                            var mediaPlayerSlider = dictionary.GetValueOrDefault("Duration");
                            if (mediaPlayerSlider is double duration)
                            {
                                MediaPlayerSwitch.MediaLength = TimeSpan.FromSeconds(duration);
                            }

                            #region TimeSpan

                            // Publishes "TimeSpan" to the player view once five seconds have
                            // passed since operationTime. The UserInteracted branch below also
                            // resets that field. Example: with operationTime at 10:00:00, ticks at
                            // 10:00:03 do nothing, the first tick at 10:00:05 or later publishes,
                            // and the timer restarts from that tick.
                            if (DateTime.Now - operationTime >= new TimeSpan(0, 0, 5))
                            {
                                operationTime = DateTime.Now;
                                _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                                           new Dictionary<string, object>
                                                                           {
                                                                                            { "TimeSpan", null }
                                                                           }));
                            }

                            // Runs on every tick, without the throttles that apply below.
                            TryAutoHideOpeningTip();
                            #endregion
                            // The rest of the position work needs CurTime as a boxed double; any
                            // other type skips the block.
                            var time = dictionary.GetValueOrDefault("CurTime");
                            if (time is double seconds)
                            {
                                var now = DateTime.Now;
                                var elapsed = now - _lastTimeChangedUpdate;
                                // Limits slider and time updates to one per
                                // TIME_CHANGED_UPDATE_THROTTLE_MS. The timestamp is taken before
                                // dispatching, so an update still queued on the dispatcher counts
                                // toward the limit.
                                if (elapsed.TotalMilliseconds >= TIME_CHANGED_UPDATE_THROTTLE_MS)
                                {
                                    _lastTimeChangedUpdate = now;
                                    // On the UI thread the switch is updated at once; from any
                                    // other thread the update is queued. With no
                                    // Application.Current, CheckAccess is skipped, the else branch
                                    // is taken, and its null-conditional call does nothing.
                                    if (Application.Current?.Dispatcher.CheckAccess() ?? false)
                                    {
                                        // Leaves the position alone while the left button is down
                                        // over the slider, so a user dragging the thumb is not
                                        // pulled back by the player's ticks.
                                        if (!(Mouse.LeftButton == MouseButtonState.Pressed && (SliderProgress?.IsMouseOver ?? false)))
                                        {
                                            MediaPlayerSwitch.MediaTime = TimeSpan.FromSeconds(seconds);
                                            // Progress is a percentage of the known length; a zero
                                            // length is skipped to avoid dividing by zero.
                                            // Example: 1800 s into a 3600 s video gives 50.
                                            if (MediaPlayerSwitch.MediaLength.TotalSeconds != 0)
                                                MediaPlayerSwitch.Progress = (seconds / MediaPlayerSwitch.MediaLength.TotalSeconds) * 100;
                                        }
                                    }
                                    else
                                    {
                                        // Background priority lets input and rendering run first.
                                        // The lambda captures this tick's seconds and checks the
                                        // mouse again when it finally runs.
                                        Application.Current?.Dispatcher.InvokeAsync(() =>
                                        {
                                            if (!(Mouse.LeftButton == MouseButtonState.Pressed && (SliderProgress?.IsMouseOver ?? false)))
                                            {
                                                MediaPlayerSwitch.MediaTime = TimeSpan.FromSeconds(seconds);
                                                if (MediaPlayerSwitch.MediaLength.TotalSeconds != 0)
                                                    MediaPlayerSwitch.Progress = (seconds / MediaPlayerSwitch.MediaLength.TotalSeconds) * 100;
                                            }
                                        }, DispatcherPriority.Background);
                                    }
                                }

                                // 优化字幕更新：先检查变化，只有变化时才发送消息
                                if (Math.Abs(seconds - _lastSubtitleUpdateTime) >= 0.5)
                                {
                                    // Stores the position that was last sent. The subtitle view
                                    // model hears again only when the position has moved at least
                                    // 0.5 s in either direction, so a backward seek triggers a
                                    // send as well.
                                    _lastSubtitleUpdateTime = seconds;
                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                                    .Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                                                                               new Dictionary<string, object>
                                                                               {
                                                                                        { "TimeChanged", seconds }
                                                                               }));
                                }
                                // A tick means playback is moving again, so flags left over from
                                // EndReached or EncounteredError are cleared. Each is written only
                                // when set.
                                if (MediaPlayerSwitch.IsEnd)
                                    MediaPlayerSwitch.IsEnd = false;
                                if (MediaPlayerSwitch.IsError)
                                    MediaPlayerSwitch.IsError = false;
                                // Gets every tick's position, not the throttled one.
                                CheckSkipEndingTip(seconds);

                                // 定期更新播放进度（300秒=5分钟）
                                if (DateTime.Now - _lastProgressSaveTime >= new TimeSpan(0, 5, 0))
                                {
                                    // The timestamp is taken before the MTDetail check, so even a
                                    // skipped save waits another five minutes.
                                    _lastProgressSaveTime = DateTime.Now;
                                    // The return ends the whole message, so for this tick the
                                    // device check and the track-list handling below do not run.
                                    if (MTDetail == null)
                                    {
                                        AppLogger.Warning("OnMessageReceived: MTDetail为null，跳过时间更新相关操作", "PlayerViewModel");
                                        return;
                                    }
                                    else
                                    {
                                        // A zero position and private mode both skip reporting;
                                        // the timer has already been reset either way.
                                        if (seconds != 0 && !App.GlobalVariable.SettingConstant.IsPrivate)
                                        {
                                            // Without VideoInfo the file id sent is 0.
                                            var fid = VideoInfo?.fid ?? 0;
                                            // Truncates the fraction: 125.9 s is reported as 125.
                                            var progress_seconds = (int)seconds;
                                            var length = MediaPlayerSwitch.MediaLength.TotalSeconds;
                                            var finish = 0;
                                            // Marks the file finished when fewer than 180 s
                                            // remain. Example: with length 3600, progress 3421
                                            // gives 3601 > 3600, so finish is 1; progress 3420
                                            // gives 3600, which is not greater, so finish is 0. An
                                            // unknown length of 0 never counts as finished.
                                            if (length > 0 && progress_seconds + 180 > length)
                                                finish = 1;
                                            var progress_season = Episode?.season ?? 0;
                                            // Movies have no Episode, so season and episode go out
                                            // as 0. Both server calls below run without being
                                            // awaited. The Refresh message to the library view
                                            // model is published once the progress call completes,
                                            // whether it succeeded or faulted.
                                            var progress_episode = Episode?.episode ?? 0;

                                            // 更新最近播放和移动端播放
                                            _ = MbpInterface.MovieTV_playAsync(MTDetail.box_type, MTDetail.id, fid,
                                                progress_seconds, progress_season, progress_episode);

                                            // 更新文件播放进度
                                            _ = MbpInterface.MovieTV_play_progressAsync(MTDetail.box_type, MTDetail.id,
                                                fid, progress_seconds, finish, progress_season, progress_episode)
                                                .ContinueWith(progressTask =>
                                                {
                                                    // 刷新属性框的最近观看记录
                                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                                        .Publish(new KeyDictionary(PrismManager.MyLibraryWaitingViewModel,
                                                            new Dictionary<string, object>
                                                            {
                                                                { "Refresh", null }
                                                            }));
                                                });
                                        }
                                    }
                                }
                                // A null operationTimeOneMinute turns the device-limit check off.
                                // The field is cleared before the await, so ticks that arrive
                                // while the request is in flight cannot start a second one. It is
                                // stamped again at the end, which runs the next check five minutes
                                // later.
                                if (operationTimeOneMinute != null)
                                {
                                    if ((DateTime.Now - operationTimeOneMinute) >= new TimeSpan(0, 5, 0))
                                    {
                                        operationTimeOneMinute = null;
                                        // Only users whose isvip is 1 are checked; for everyone
                                        // else the timer simply restarts.
                                        if (App.GlobalVariable.UserInfo?.isvip == 1)
                                        {
                                            // Uses the account's master_uid with the current title
                                            // and episode, or 0/0 for movies. After this await,
                                            // the rest of the branch may run off the UI thread.
                                            var video_history =
                                                await MbpInterface.Family_playing_feedbackAsync(
                                                    App.GlobalVariable.UserInfo.master_uid,
                                                    MTDetail.box_type, MTDetail.id, Episode?.season ?? 0,
                                                    Episode?.episode ?? 0);

                                            // A reply that does not parse into the code/message
                                            // envelope ends the check quietly.
                                            var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(video_history);
                                            if (codeMsg != null)
                                            {
                                                // Only code -88 leads to a dialog. Its data field is
                                                // turned back into text through string interpolation
                                                // and parsed again as the feedback model, whose
                                                // device_list fills the dialog.
                                                if (codeMsg.code == -88)
                                                {
                                                    var family =
                                                        JsonOperation
                                                            .DeserializeObject<Family_playing_feedbackModel>(
                                                                $"{codeMsg.data}");
                                                    // A user with family == 1 gets the family casting dialog.
                                                    // Everyone else gets the dialog for the device limit.
                                                    // Both list the devices playing and can stop one.
                                                    if (App.GlobalVariable.UserInfo.family == 1)
                                                    {
                                                        // The dialog is shown on the dispatcher, because
                                                        // the await above may resume off the UI thread.
                                                        Application.Current.Dispatcher.InvokeAsync(() =>
                                                        {
                                                            // 家长模式
                                                            _dialog.ShowDialog(PrismManager.ScreenFamilyView, new DialogParameters() { { "value", family.device_list } }, (args) => { });
                                                        }
                                                        , DispatcherPriority.Normal);
                                                    }
                                                    else
                                                    {
                                                        // Same dispatch as the family branch, but it opens
                                                        // the device-maximum dialog. Both dialogs pass an
                                                        // empty callback, so their result is ignored here.
                                                        Application.Current.Dispatcher.InvokeAsync(() =>
                                                        {
                                                            // 请求家长模式
                                                            _dialog.ShowDialog(PrismManager.ScreenMaximumView, new DialogParameters() { { "value", family.device_list } }, (args) => { });
                                                        }
                                                        , DispatcherPriority.Normal);
                                                    }
                                                }
                                            }
                                        }

                                        // If the request or the parse throws, this line is skipped
                                        // and the field stays null, so this check does not run
                                        // again until the field is set elsewhere.
                                        operationTimeOneMinute = DateTime.Now;
                                    }
                                }
                            }
                            #region 音频列表

                            // The Tracks payload can be a LibVLC MediaTrack array or a list of
                            // PlayerTrackInfo. The "as" casts pick which form is present, and a
                            // payload that is neither is ignored.
                            var tracks = dictionary.GetValueOrDefault("Tracks") as MediaTrack[];
                            if (tracks != null)
                            {
                                // The aspect ratio comes from the first video track as width
                                // divided by height; 1920x1080 gives about 1.778. It stays null
                                // when either size is 0.
                                var video = tracks.FirstOrDefault(x => x.TrackType == TrackType.Video);
                                double? videoRatio = null;
                                if (video.Data.Video.Width > 0 && video.Data.Video.Height > 0)
                                    videoRatio = (video.Data.Video.Width * 1.0 / video.Data.Video.Height);

                                // Keeps audio tracks only, in engine order, converted by the
                                // MediaTrack overload of MediaToAudioModel.
                                var audioTracks = tracks.Cast<MediaTrack>()
                                                            .Where(media => media.TrackType == TrackType.Audio)
                                                            .Select(media => MediaToAudioModel(media))
                                                            .ToList();
                                // Receives the ratio, or null when it is unknown, together with
                                // the audio models.
                                HandleTracksLoaded(videoRatio, audioTracks);
                            }
                            else
                            {
                                // 使用原生 C# 音轨列表
                                var nativeTracks = dictionary.GetValueOrDefault("Tracks") as List<PlayerTrackInfo>;
                                // Kinds are compared ignoring case, so "Video" and "video" both
                                // match.
                                if (nativeTracks != null)
                                {
                                    double? videoRatio = null;
                                    // FirstOrDefault plus the null check leave the ratio null when
                                    // there is no video track.
                                    var firstVideoTrack = nativeTracks.FirstOrDefault(x => x.Kind.Equals("video", StringComparison.OrdinalIgnoreCase));
                                    if (firstVideoTrack != null && firstVideoTrack.Width > 0 && firstVideoTrack.Height > 0)
                                        videoRatio = (firstVideoTrack.Width * 1.0 / firstVideoTrack.Height);

                                    // The method group selects the PlayerTrackInfo overload of
                                    // MediaToAudioModel.
                                    var audioTracks = nativeTracks
                                        .Where(x => x.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
                                        .Select(MediaToAudioModel)
                                        .ToList();
                                    // Hands the list to the same handler as the LibVLC path, so
                                    // both engines feed one place.
                                    HandleTracksLoaded(videoRatio, audioTracks);
                                }
                            }
                            #endregion
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("Buffering") ?? false)
                        {
                            // Buffering comes either as a bool that holds the state itself or as a
                            // float percentage; any other type is ignored.
                            var buffering = dictionary.GetValueOrDefault("Buffering");
                            if (buffering is bool is_buffering)
                            {
                                MediaPlayerSwitch.IsBuffering = is_buffering;
                            }
                            else
                            {
                                // Reads the same key again, this time as a float.
                                var buffering_float = dictionary.GetValueOrDefault("Buffering");
                                if (buffering_float is float buffer)
                                {
                                    // 100 or more means the buffer is full. Example: 37.5 sets
                                    // buffering on and 100.0 turns it off.
                                    if (buffer >= 100)
                                    {
                                        MediaPlayerSwitch.IsBuffering = false;
                                    }
                                    else
                                    {
                                        MediaPlayerSwitch.IsBuffering = true;
                                    }
                                }
                            }
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("MutedUnmuted") ?? false)
                        {
                            // Casting straight to bool throws when the key is missing or holds
                            // another type. The outer catch then logs it before the menu is
                            // touched.
                            MediaPlayerSwitch.Mute = (bool)dictionary["MutedUnmuted"];
                            // Walks to Audio, then to Mute, in the context menu and sets the check
                            // mark from the stored mute state. First throws when no entry with
                            // that header exists, and the outer catch then logs it after Mute has
                            // already been stored.
                            var item = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Audio") ?? false)
                                                    .MenuSelection?
                                                    .First(x => x.Header?.Equals("Mute") ?? false);
                            if (item != null)
                                item.IsChecked = MediaPlayerSwitch.Mute;
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("PlayingPaused") ?? false)
                        {
                            // The bool is true for playing and false for paused; a missing key or
                            // another type throws into the outer catch.
                            var playing = (bool)dictionary["PlayingPaused"];
                            MediaPlayerSwitch.IsPlaying = playing;

                            // Flyleaf：如果从暂停恢复播放，清除缓冲状态
                            if (IsFlyleaf && playing)
                            {
                                // On Flyleaf, resuming from pause also clears buffering.
                                MediaPlayerSwitch.IsBuffering = false;
                            }

                            // 点击播放按钮时关闭悬浮提示
                            if (playing)
                            {
                                // Pressing play also dismisses the hover tip.
                                DismissHoppyTip();
                            }


                            // Finds the first top-level menu entry whose header contains "Play" or
                            // "Pause" and rewrites it. The rewritten header still contains one of
                            // those words, so later messages find it again.
                            var item = MenuSelection.MenuSelection
                                                    ?.FirstOrDefault(x => (x.Header?.Contains("Play") ?? false) || (x.Header?.Contains("Pause") ?? false));
                            if (item != null)
                            {
                                // The header shows the action the item performs next, followed by
                                // the Play/Pause shortcut in brackets. With no such shortcut
                                // configured it reads "Pause ()".
                                item.Header = MediaPlayerSwitch.IsPlaying
                                    ? "Pause (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Play/Pause")?.Description + ")"
                                    : "Play (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Play/Pause")?.Description + ")";
                            }
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("VolumeChanged") ?? false)
                        {
                            // The cast needs a boxed int; a long or double throws into the outer
                            // catch.
                            var volume = (int)dictionary["VolumeChanged"];
                            MediaPlayerSwitch.Volume = volume;
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("EndReached") ?? false)
                        {
                            // An end reached more than 30 s before the known length counts as cut
                            // short, and the source is reloaded, up to three times. Example: at
                            // 1200 s of 3600 s, 2400 s are left, so the source reloads while
                            // RePlayCount is below 3.
                            if (MediaPlayerSwitch.MediaLength - MediaPlayerSwitch.MediaTime > TimeSpan.FromSeconds(30))
                            {
                                if (RePlayCount < 3)
                                {
                                    // The count goes up before each reload; this branch does not
                                    // reset it.
                                    RePlayCount++;
                                    MediaPlayerOperationCommand?.Execute("Reload");
                                }
                                else
                                {
                                    // After three reloads, playback is treated as ended.
                                    MediaPlayerSwitch.IsEnd = true;
                                    MediaPlayerSwitch.IsPlaying = false;
                                    MediaPlayerSwitch.IsBuffering = false;
                                }
                            }
                            else
                            {
                                // A normal end, within 30 s of the length: playback stops and
                                // buffering clears.
                                MediaPlayerSwitch.IsEnd = true;
                                MediaPlayerSwitch.IsPlaying = false;
                                MediaPlayerSwitch.IsBuffering = false;

                                // 剧集自动播放下一集
                                if (MTDetail.box_type == 2 && App.GlobalVariable.SettingConstant.IsAutoPlay)
                                {
                                    // When box_type is 2 and auto-play is on, moves to the next
                                    // episode on the dispatcher. The branch reads
                                    // MTDetail.box_type directly.
                                    Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        SwitchToEpisodeViaLoading(Episode, "Next");
                                    });
                                }
                            }
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("EncounteredError") ?? false)
                        {
                            // An error clears the end, play and buffering flags. The next
                            // TimeChanged tick clears IsError again.
                            MediaPlayerSwitch.IsError = true;
                            MediaPlayerSwitch.IsEnd = false;
                            MediaPlayerSwitch.IsPlaying = false;
                            MediaPlayerSwitch.IsBuffering = false;
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("HotSwapReady") ?? false)
                        {
                            // The token in the message tells FinishQualityHotSwap which swap is
                            // reporting; the whole dictionary is passed along with it.
                            FinishQualityHotSwap(true, ReadHotSwapToken(dictionary), null, dictionary);
                        }

                        else if (dictionary["VlcMediaPlayer"]?.Equals("HotSwapFailed") ?? false)
                        {
                            // Reports the failure with the Reason text, or null when there is none
                            // or it is not a string.
                            FinishQualityHotSwap(
                                false,
                                ReadHotSwapToken(dictionary),
                                dictionary.GetValueOrDefault("Reason") as string);
                        }
                    }
                    #endregion

                    #region FFMediaPlayer事件
                    else if (dictionary.ContainsKey("FFMediaPlayer"))
                    {
                        #region OpenCompleted
                        // Flyleaf reports that a source has opened, possibly with the video size
                        // and audio streams attached.
                        if (dictionary["FFMediaPlayer"]?.Equals("OpenCompleted") ?? false)
                        {
                            // Opening ends buffering.
                            if (MediaPlayerSwitch.IsBuffering)
                                MediaPlayerSwitch.IsBuffering = false;

                            // IsStart makes the setup below (ratio and volume) run only on the
                            // first open; later opens skip straight to the streams.
                            if (!MediaPlayerSwitch.IsStart)
                            {
                                MediaPlayerSwitch.IsStart = true;

                                // With the IsOptimum setting, the window gets the video's
                                // width-to-height ratio, only when both sizes are positive.
                                if (App.GlobalVariable.SettingConstant.IsOptimum)
                                {
                                    if (dictionary.GetValueOrDefault("Video") is FlyleafLib.MediaPlayer.Video video && video.Width > 0 && video.Height > 0)
                                    {
                                        var videoRatio = video.Width * 1.0 / video.Height;
                                        WindowPublish(new Dictionary<string, object>
                                        {
                                            { "WidthHeightRatio", videoRatio }
                                        });
                                    }
                                }

                                // Restores the saved volume from the "Volume" record, and both
                                // paths tell the window view model too. Example: "80" gives 80; a
                                // missing or non-numeric record gives 50.
                                var volume = App.Context.RecordGet("Volume");
                                if (volume != null && Int32.TryParse(volume, out int v))
                                {
                                    MediaPlayerSwitch.Volume = v;
                                    WindowViewModelPublish(new Dictionary<string, object>
                                    {
                                        { "MediaPlayer", "Volume" },
                                        { "Volume", v }
                                    });
                                }
                                else
                                {
                                    MediaPlayerSwitch.Volume = 50;
                                    WindowViewModelPublish(new Dictionary<string, object>
                                    {
                                        { "MediaPlayer", "Volume" },
                                        { "Volume", 50 }
                                    });
                                }
                            }

                            // Only an ObservableCollection of Flyleaf AudioStream starts the audio
                            // list work.
                            var streams = dictionary.GetValueOrDefault("Streams");
                            if (streams is System.Collections.ObjectModel.ObservableCollection<FlyleafLib.MediaFramework.MediaStream.AudioStream> audioStreams)
                            {
                                // 如果已经加载过音频列表，不再重复加载
                                if (MediaPlayerSwitch.IsAudioLoaded)
                                {
                                    // IsAudioLoaded makes the list build once per source. The
                                    // Play, hot-swap and reload paths set it back to false.
                                    return;
                                }

                                // Set before the async work starts, so another OpenCompleted that
                                // arrives meanwhile returns at the check above.
                                MediaPlayerSwitch.IsAudioLoaded = true;

                                // 视频切换或重启后：音轨从主流开始，避免保留上一段的音频偏移
                                MediaPlayerSwitch.AudioDelaySecond = 0;

                                // Cleared for the new source; the continuation below reads it to
                                // decide whether it still has to pick a default HLS track.
                                _initialHlsAudioActivated = false;

                                // For HLS on Flyleaf with at least one stream, the initial audio
                                // is chosen from the streams right away, before the server
                                // answers.
                                if (IsFlyleaf && (VideoInfo?.isHLS ?? false) && audioStreams.Count > 0)
                                    ActivateInitialHlsAudioFromStreams(audioStreams);

                                // Without MTDetail the server list cannot be requested.
                                // IsAudioLoaded stays true, so a later OpenCompleted for this
                                // source will not retry.
                                if (MTDetail == null)
                                {
                                    AppLogger.Error("OnMessageReceived: MTDetail为null，无法获取音频列表（Streams）", "PlayerViewModel");
                                    return;
                                }

                                // The server's audio list is requested and merged in a
                                // continuation that runs after this handler has returned. The
                                // continuation reads t.Result, and the outer catch does not cover
                                // anything inside it.
                                MbpInterface.MovieTV_audioAsync(MTDetail.box_type, MTDetail.id, VideoInfo?.fid ?? 0, Episode?.season ?? 0, Episode?.episode ?? 0)
                                        .ContinueWith(t =>
                                        {
                                            // Builds models from the engine's streams; in the
                                            // final list these come before any server entries.
                                            var audioLst = audioStreams
                                                .Cast<FlyleafLib.MediaFramework.MediaStream.AudioStream>()
                                                .Select(media => MediaToAudioModel(media))
                                                .ToList();

                                            // Analyze reads the "audio_list" part of the reply;
                                            // list is null when there is nothing to use.
                                            var list = IFHandle.Analyze<List<AudioInfoModel>>(t.Result, out CodeMsgModel codeMsgModel, "audio_list");
                                            var ctrList = new List<AudioInfoModel>();

                                            if (audioLst?.Count > 0)
                                            {
                                                // Each engine track gets the file's dateline as
                                                // add_time, or 0 when there is no VideoInfo.
                                                audioLst.ForEach(x => { x.add_time = VideoInfo?.dateline ?? 0; });

                                                // 对原生音轨进行去重
                                                var deduplicatedNativeAudios = DeduplicateAudioTracks(audioLst);

                                                // 如果是HLS视频,尝试从m3u8解析获取音频列表来增强信息
                                                if (VideoInfo?.isHLS ?? false)
                                                {
                                                    // 获取m3u8音频列表
                                                    var m3u8AudioList = GetM3U8AudioList();
                                                    // The m3u8 list only adds detail: an engine track
                                                    // with no match keeps its own fields.
                                                    if (m3u8AudioList.Count > 0)
                                                    {
                                                        // 对每个原生音轨,尝试从m3u8列表中找到匹配项并补充信息
                                                        foreach (var nativeAudio in deduplicatedNativeAudios)
                                                        {
                                                            // Looks for the m3u8 entry that matches this engine
                                                            // track; a null result leaves the track as it is.
                                                            var matchedM3U8 = MatchAudioWithM3U8Item(nativeAudio, m3u8AudioList);
                                                            if (matchedM3U8 != null)
                                                            {
                                                                // Copies details from the m3u8 entry onto the engine
                                                                // track's model.
                                                                EnhanceAudioInfoWithM3U8(nativeAudio, matchedM3U8);
                                                            }
                                                        }
                                                    }

                                                    // HLS or not, the deduplicated engine tracks fill
                                                    // the list first.
                                                    ctrList.AddRange(deduplicatedNativeAudios);
                                                }
                                                else
                                                {
                                                    ctrList.AddRange(deduplicatedNativeAudios);
                                                }
                                            }

                                            // The server list is added only for sources that are
                                            // not HLS. Each " Hz" frequency becomes kHz without a
                                            // unit. Example: "48000 Hz" becomes "48" and "44100
                                            // Hz" becomes "44.1"; text that fails to parse is left
                                            // unchanged.
                                            if (VideoInfo?.isHLS != true && list?.Count > 0)
                                            {
                                                foreach (var item in list)
                                                {
                                                    if (item.frequency?.Contains(" Hz") ?? false)
                                                    {
                                                        if (double.TryParse(item.frequency.Replace(" Hz", ""),
                                                                out var num))
                                                        {
                                                            if ((num / 1000) > 0)
                                                                item.frequency = $"{num / 1000}";
                                                        }
                                                    }
                                                }

                                                // Server entries come after the engine tracks.
                                                ctrList.AddRange(list);
                                            }

                                            // Wraps the merged list in the shape the player view
                                            // expects.
                                            var model = new AudioLstModel()
                                            {
                                                audio_list = ctrList
                                            };
                                            // The first entry, an engine track when there are any,
                                            // is marked selected; an empty list selects nothing.
                                            var audio = model.audio_list.FirstOrDefault();
                                            if (audio != null)
                                            {
                                                audio.IsSelected = true;
                                            }

                                            // When the early stream-based pick did not set
                                            // _initialHlsAudioActivated, a default HLS track is
                                            // chosen from the merged list. Invoke runs the
                                            // selection on the UI thread and blocks this
                                            // continuation until it is done.
                                            if (IsFlyleaf && (VideoInfo?.isHLS ?? false) && !_initialHlsAudioActivated)
                                            {
                                                var defaultTrack = PickDefaultHlsAudioTrack(model.audio_list);
                                                if (defaultTrack != null)
                                                {
                                                    defaultTrack.IsSelected = true;
                                                    Application.Current?.Dispatcher.Invoke(() => ApplyHlsAudioSelection(defaultTrack));
                                                }
                                            }

                                            // Publishes the list as "CtrVideoAudio" from the
                                            // continuation's thread.
                                            _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "CtrVideoAudio", model }
                                                    }));
                                        });
                            }
                        }
                        #endregion
                    }
                    #endregion

                        else if (dictionary.ContainsKey("MediaPlay"))
                        {
                            // A new play request clears the flag for a closed skip-ending note.
                            _isSkipEndingNoteClosed = false;
                            // A download item in "MediaPlay" means a local file. Any other payload
                            // is read as MTDetail plus QualityLst from separate keys.
                            var downloadItem = dictionary.GetValueOrDefault("MediaPlay") as EntityDownloadItem;
                            if (downloadItem != null)
                            {
                                // 播放下载的文件
                                try
                                {
                                    if (downloadItem == null)
                                    {
                                        AppLogger.Error("MediaPlay: downloadItem为null", "PlayerViewModel");
                                        return;
                                    }

                                    // Each missing part is logged and ends the message before any
                                    // state changes.
                                    if (downloadItem.MTDetail == null)
                                    {
                                        AppLogger.Error("MediaPlay: MTDetail为null", "PlayerViewModel");
                                        return;
                                    }

                                    if (downloadItem.QualityItem == null)
                                    {
                                        AppLogger.Error("MediaPlay: QualityItem为null", "PlayerViewModel");
                                        return;
                                    }

                                    if (downloadItem.FileInfo == null || string.IsNullOrWhiteSpace(downloadItem.FileInfo.FullName))
                                    {
                                        AppLogger.Error("MediaPlay: FileInfo为null或路径为空", "PlayerViewModel");
                                        return;
                                    }

                                    // Marks the start, so the time spent preparing playback can be
                                    // logged below.
                                    var playStartTime = DateTime.Now;
                                    AppLogger.EnterMethod("MediaPlay (DownloadedFile)", "PlayerViewModel", $"Title={downloadItem.MTDetail?.title ?? "Unknown"}, Episode={downloadItem.Episode?.episode ?? 0}, FilePath={downloadItem.FileInfo?.FullName ?? "null"}");
                                    AppLogger.Info($"开始播放下载的文件 - 标题: {downloadItem.MTDetail?.title ?? "Unknown"}, 文件路径: {downloadItem.FileInfo?.FullName ?? "null"}", "PlayerViewModel");

                                    // 更新 MTDetail 和 Episode（播放列表可能已经更新）
                                    MTDetail = downloadItem.MTDetail;
                                    // Episode and VideoInfo come from the download item, replacing
                                    // the current ones.
                                    Episode = downloadItem.Episode;
                                    VideoInfo = downloadItem.QualityItem;
                                    // Computed before m3u8_url is cleared below. VideoInfo is the
                                    // same object as the download's QualityItem, so doing it the
                                    // other way round would always give false.
                                    IsPlayingDownloadedHLS = !string.IsNullOrWhiteSpace(downloadItem.QualityItem?.m3u8_url);

                                    // 检查文件是否存在
                                    if (VideoInfo != null)
                                    {
                                        // Points the shared quality item at the local file and
                                        // drops the stream URL. Because the object is shared, the
                                        // download item now sees the local path too.
                                        VideoInfo.path = downloadItem.FileInfo.FullName;
                                        VideoInfo.m3u8_url = null;
                                    }
                                    else
                                    {
                                        AppLogger.Error("MediaPlay: VideoInfo为null", "PlayerViewModel");
                                        return;
                                    }

                                    // The path is non-blank here, since the download item was
                                    // checked above.
                                    if (VideoInfo.path == null)
                                    {
                                        AppLogger.Error("MediaPlay: VideoInfo.path为null", "PlayerViewModel");
                                        return;
                                    }

                                    // A missing file shows a tooltip dialog and ends the message.
                                    if (!File.Exists(VideoInfo.path))
                                    {
                                        AppLogger.Error($"下载的文件不存在: {VideoInfo.path}", "PlayerViewModel");
                                        _dialog.ShowDialog(PrismManager.TooltipView,
                                                            new DialogParameters()
                                                            {
                                                                    {"Msg", new CodeMsgModel(){code = 0, msg = "Downloaded file not found"}}
                                                            });
                                        return;
                                    }

                                    // A file that is still downloading is only logged; playback
                                    // goes on.
                                    if (downloadItem.Status == Downloader.DownloadStatus.Running)
                                    {
                                        AppLogger.Warning($"尝试播放正在下载中的文件，可能导致播放卡死 - 文件路径: {VideoInfo.path}, 下载进度: {downloadItem.ProgressPercentage:F2}%", "PlayerViewModel");
                                    }

                                    // 获取播放列表（异步，不阻塞主线程）
                                    _ = MbpInterface.MovieTV_downloadurl_v4Async(MTDetail.box_type, MTDetail.id, Episode?.season ?? 0,
                                            Episode?.episode ?? 0, "play").ContinueWith(t =>
                                            {
                                                // 仅作为预热,不处理结果
                                            });

                                    // 获取播放进度
                                    var seconds = Episode?.play_progress?.seconds ?? 0;
                                    // For TV, the episode's title data is fetched in the
                                    // background unless the "EpisodeSkip" record says otherwise. A
                                    // missing record counts as true, and bool.Parse throws on any
                                    // text other than true/false. The play command below does not
                                    // wait for it, so a jump to the intro end arrives later as a
                                    // separate Time message.
                                    if (MTDetail.box_type == 2)
                                    {
                                        // TV - 获取剧集标题
                                        var episode_skip = App.Context.RecordGet("EpisodeSkip");
                                        if (episode_skip == null || bool.Parse(episode_skip))
                                        {
                                            _ = MbpInterface.TV_episode_title_getAsync(MTDetail.id, Episode.season, Episode.episode)
                                                .ContinueWith(titleTask =>
                                                {
                                                    // A faulted or cancelled lookup is ignored.
                                                    if (titleTask.IsCompletedSuccessfully)
                                                    {
                                                        var episode_title = IFHandle.Analyze<EpisodeTitleModel>(titleTask.Result, out CodeMsgModel codeMsgModel, "");
                                                        if (episode_title != null)
                                                        {
                                                            // Runs on the UI thread and compares the episode's
                                                            // saved progress with the title's start. Example:
                                                            // progress 0 with start 95 sets the tip and seeks to
                                                            // 95 s. Progress 120 leaves both alone.
                                                            Application.Current.Dispatcher.InvokeAsync(() =>
                                                            {
                                                                EpisodeTitle = episode_title;
                                                                var progressSeconds = Episode?.play_progress?.seconds ?? 0;
                                                                if (progressSeconds < episode_title.start)
                                                                {
                                                                    // A start_type of "my" gives the Remember tip; any
                                                                    // other value gives WholeStory.
                                                                    MediaPlayerSwitch.HasTip = episode_title.start_type.Equals("my") ? TipType.Remember : TipType.WholeStory;
                                                                    WindowViewModelPublish(
                                                                        new Dictionary<string, object> {
                                                                            { "MediaPlayer", "Time" },
                                                                            { "Time",
                                                                            TimeSpan.FromSeconds(episode_title.start) } });
                                                                }
                                                            }, DispatcherPriority.Normal);
                                                        }
                                                    }
                                                });
                                        }
                                    }

                                    // 播放视频
                                    if (VideoInfo == null || string.IsNullOrWhiteSpace(VideoInfo.path))
                                    {
                                        AppLogger.Error("MediaPlay: VideoInfo或path为null", "PlayerViewModel");
                                        return;
                                    }

                                    // The local file path is the URI handed to the player.
                                    var uri = VideoInfo.path;
                                    var playPrepDuration = DateTime.Now - playStartTime;
                                    AppLogger.Info($"准备播放 - URL: {uri}, 准备耗时: {playPrepDuration.TotalMilliseconds:F0}ms", "PlayerViewModel");

                                    // Preparation taking over five seconds is logged as a possible
                                    // hang.
                                    if (playPrepDuration.TotalSeconds > 5)
                                    {
                                        AppLogger.LogPotentialHang("准备播放下载文件", playPrepDuration, "PlayerViewModel");
                                    }

                                    if (MTDetail == null)
                                    {
                                        AppLogger.Error("MediaPlay: MTDetail为null，无法播放", "PlayerViewModel");
                                        return;
                                    }

                                    // Movies (box_type 1) resume from MTDetail.seconds; other
                                    // types resume from the episode's saved progress, or 0.
                                    WindowViewModelPublish(new Dictionary<string, object>
                                    {
                                        { "MediaPlayer", "Play" },
                                        { "Uri", uri },
                                        { "seconds", (double)(MTDetail.box_type == 1 ? MTDetail.seconds : seconds) }
                                    });

                                    // An HLS download's own audio track, saved beside the video as
                                    // <name>.<lang>.m4a or .ts, joins it as an extra input.
                                    var audioPath = string.IsNullOrWhiteSpace(downloadItem.AudioLanguage) ? null
                                        : new[] { ".m4a", ".ts" }.Select(ext => Path.ChangeExtension(uri, "." + downloadItem.AudioLanguage + ext)).FirstOrDefault(File.Exists);
                                    // Looks for an audio file beside the video, named after the
                                    // download's AudioLanguage. Example: for film.mp4 with
                                    // language "en" it tries film.en.m4a, then film.en.ts, and
                                    // takes the first that exists. A blank language skips the
                                    // search.
                                    if (audioPath != null)
                                    {
                                        // Sent after Play, so the extra audio joins the source
                                        // just opened.
                                        WindowViewModelPublish(new Dictionary<string, object>
                                        {
                                            { "MediaPlayer", "AddSlave" },
                                            { "Uri", audioPath }
                                        });
                                    }

                                    AppLogger.Info($"已发送播放命令 - URL: {uri}", "PlayerViewModel");

                                    // TV titles get the season and episode after two spaces, for
                                    // example "Title  S1:E3"; other types show the plain title.
                                    WindowPublish(new Dictionary<string, object>
                                    {
                                        {
                                            "Title",
                                            MTDetail.title +
                                            (MTDetail.box_type == 2
                                                ? $"  S{Episode?.season}:E{Episode?.episode}"
                                                : string.Empty)
                                        }
                                    });

                                    // 更新字幕和音频信息
                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                        .Publish(new KeyDictionary(PrismManager.PlayerView,
                                            new Dictionary<string, object>
                                            {
                                                { "CtrVideoSubtitle", null },
                                                { "MTDetail", MTDetail },
                                                { "Episode", Episode },
                                                { "VideoInfo", VideoInfo }
                                            }));
                                    // Subtitles are refreshed by two separate messages,
                                    // CtrVideoSubtitle first and then CtrSubtitleContent, each
                                    // carrying the same context.
                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                        .Publish(new KeyDictionary(PrismManager.PlayerView,
                                            new Dictionary<string, object>
                                            {
                                                { "CtrSubtitleContent", null },
                                                { "MTDetail", MTDetail },
                                                { "Episode", Episode },
                                                { "VideoInfo", VideoInfo }
                                            }));
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the download path is logged and shown as a
                                    // dialog with the exception message.
                                    AppLogger.Exception(ex, "播放下载文件时发生异常", "PlayerViewModel");
                                    // 显示错误提示
                                    try
                                    {
                                        // An exception from showing that dialog is swallowed, so
                                        // it never reaches the outer catch.
                                        _dialog?.ShowDialog(PrismManager.TooltipView,
                                            new DialogParameters()
                                            {
                                                {"Msg", new CodeMsgModel(){code = 0, msg = $"播放失败: {ex.Message}"}}
                                            });
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // Without a download item, the request needs an MTDetailModel and
                                // a QualityLstModel; if either is missing the message does
                                // nothing.
                                var mtDetail = dictionary.GetValueOrDefault("MTDetail");
                                if (mtDetail is MTDetailModel mTDetail)
                                {
                                    var qualityLst = dictionary.GetValueOrDefault("QualityLst");
                                    if (qualityLst is QualityLstModel qualityLstModel)
                                    {
                                        // MTDetail and QualityLst are replaced; Episode changes
                                        // only when the message carries one. The local episode
                                        // stays null for movies.
                                        MTDetail = mTDetail;
                                        QualityLst = qualityLstModel;
                                        EpisodeItem episode = null;
                                        // The local copy is what the rest of this path uses for
                                        // the downloaded-file lookup and the title.
                                        var v = dictionary.GetValueOrDefault("Episode");
                                        if (v is EpisodeItem eps)
                                        {
                                            Episode = eps;
                                            episode = eps;
                                        }

                                        // 显式指定了续播秒数时（如下载队列完成时从队列播放，或 MediaPlay 的 resumeSeconds），优先使用该值
                                        if (dictionary.TryGetValue("ResumeSeconds", out var resumeVal) && resumeVal != null)
                                        {
                                            // An explicit "ResumeSeconds" overrides the saved
                                            // progress. Convert.ToInt32 accepts numbers or numeric
                                            // text, rounding doubles; example: "125" and 124.6
                                            // both give 125. Non-numeric text throws into the
                                            // outer catch, and nothing plays.
                                            var resumeSec = Convert.ToInt32(resumeVal, System.Globalization.CultureInfo.InvariantCulture);
                                            if (resumeSec > 0)
                                            {
                                                // Only positive values count. Movies store them on
                                                // MTDetail, and episodes on play_progress, which is
                                                // created when absent.
                                                if (mTDetail.box_type == 1)
                                                    mTDetail.seconds = resumeSec;
                                                if (episode != null)
                                                {
                                                    if (episode.play_progress == null)
                                                        episode.play_progress = new Play_progress();
                                                    episode.play_progress.seconds = resumeSec;
                                                }
                                            }
                                        }

                                        // HLS titles with an empty flat list are converted first,
                                        // so the matching and the popup below have entries to work
                                        // on.
                                        if (qualityLstModel.hasHLS)
                                        {
                                            // 如果list为空，需要先转换HLS列表（用于文件匹配等操作）
                                            if (qualityLstModel.list == null || qualityLstModel.list.Count == 0)
                                            {
                                                qualityLstModel.list = ConvertHLSToQualityList(qualityLstModel);
                                            }
                                        }

                                        // Runs before the downloaded-item lookup below, which
                                        // filters the list on IsDownloaded.
                                        MatchDownloadedItemsWithQualityList(qualityLstModel, mTDetail, episode);

                                        // The quality popup is filled with this list; the
                                        // SelectQualityItem messages below then mark the source
                                        // that plays.
                                        _eventAggregator.GetEvent<MessageSentEvent>()
                                            .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                new Dictionary<string, object>
                                                {
                                                    { "CtrVideoQuality", qualityLstModel },
                                                    { "MTDetail", mTDetail },
                                                    { "Episode", episode }
                                                }));

                                        // 优先从已下载的列表里找（按画质匹配）
                                        QualityItemModel cachedItem = null;
                                        // The local-download lookup needs a non-empty list.
                                        if (qualityLstModel.list != null && qualityLstModel.list.Count > 0)
                                        {
                                            // Only entries marked IsDownloaded are candidates;
                                            // with none, playback goes straight to streaming.
                                            var downloadedItems = qualityLstModel.list.Where(x => x.IsDownloaded).ToList();
                                            if (downloadedItems.Count > 0)
                                            {
                                                // Download records for this title: any record for a
                                                // movie, or for TV the same season and episode as
                                                // the Episode property, which can still hold an
                                                // older episode when the message carried none.
                                                var downloadItems = App.Context.DownloadLstGet()
                                                    .Where(downloadItem => downloadItem.MTDetail.id == mTDetail.id
                                                        && downloadItem.MTDetail.box_type == mTDetail.box_type
                                                        && (mTDetail.box_type == 1 || (downloadItem.Episode != null && Episode != null
                                                            && downloadItem.Episode.season == Episode.season
                                                            && downloadItem.Episode.episode == Episode.episode)))
                                                    .ToList();

                                                // The first downloaded entry whose matching record
                                                // points to an existing file wins. Its path is
                                                // switched to that file and its stream URL cleared.
                                                // IsPlayingDownloadedHLS notes whether that download
                                                // came from an m3u8 source.
                                                foreach (var downloadedItem in downloadedItems)
                                                {
                                                    var matchedDownloadItem = downloadItems.FirstOrDefault(downloadItem =>
                                                        DownloadQualityMatcher.Matches(downloadedItem, downloadItem.QualityItem));
                                                    if (matchedDownloadItem?.FileInfo != null &&
                                                        File.Exists(matchedDownloadItem.FileInfo.FullName))
                                                    {
                                                        cachedItem = downloadedItem;
                                                        cachedItem.path = matchedDownloadItem.FileInfo.FullName;
                                                        cachedItem.m3u8_url = null;
                                                        IsPlayingDownloadedHLS = !string.IsNullOrWhiteSpace(matchedDownloadItem.QualityItem?.m3u8_url);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        // 如果有已下载的，播放已下载文件
                                        if (cachedItem != null)
                                        {
                                            // The list entry equal to the cached item, or the item
                                            // itself, is marked selected, and the quality view
                                            // model is told on the dispatcher.
                                            VideoInfo = cachedItem;
                                            var selectedListItem = DownloadQualityMatcher.FindMatchingListItem(qualityLstModel.list, cachedItem) ?? cachedItem;
                                            DownloadQualityMatcher.ApplySelection(qualityLstModel.list, selectedListItem);
                                            _ = Application.Current?.Dispatcher.InvokeAsync(() =>
                                            {
                                                _eventAggregator.GetEvent<MessageSentEvent>()
                                                    .Publish(new KeyDictionary(
                                                        PrismManager.VideoQualityLstViewModel,
                                                        new Dictionary<string, object>
                                                        {
                                                            { nameof(SelectQualityItem), selectedListItem }
                                                        }));
                                            }, DispatcherPriority.Normal);

                                            // 获取剧集的播放进度
                                            var seconds = episode?.play_progress?.seconds ?? 0;
                                            // For TV, the title lookup is awaited here, so an
                                            // intro-end start is known before the play command
                                            // goes out. A failed lookup is swallowed by the try
                                            // around the await and then fails the success check.
                                            if (mTDetail.box_type == 2)
                                            {
                                                var episode_skip = App.Context.RecordGet("EpisodeSkip");
                                                if (episode_skip == null || bool.Parse(episode_skip))
                                                {
                                                    var titleTask = MbpInterface.TV_episode_title_getAsync(mTDetail.id, episode.season,
                                                        episode.episode);
                                                    try { await titleTask; } catch { }
                                                    if (titleTask.IsCompletedSuccessfully)
                                                    {
                                                        var episode_title =
                                                            IFHandle.Analyze<EpisodeTitleModel>(titleTask.Result,
                                                                out CodeMsgModel codeMsgModel, "");
                                                        if (episode_title != null)
                                                        {
                                                            EpisodeTitle = episode_title;
                                                            // A saved position before the intro end is moved to
                                                            // it. Example: progress 30 with start 95 plays from
                                                            // 95 and shows the tip.
                                                            if (seconds < episode_title.start)
                                                            {
                                                                seconds = episode_title.start;
                                                                MediaPlayerSwitch.HasTip =
                                                                    episode_title.start_type.Equals("my")
                                                                        ? TipType.Remember
                                                                        : TipType.WholeStory;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The cached entry's path now points to the local file
                                            // found above.
                                            var mediaPath = VideoInfo.path;
                                            AppLogger.Info($"开始播放下载的文件 - URL: {mediaPath}, 标题: {mTDetail.title}", "PlayerViewModel");

                                            // Buffering is shown before the command is sent; the
                                            // player's own events clear it later.
                                            MediaPlayerSwitch.IsBuffering = true;
                                            // Movies still resume from MTDetail.seconds; episodes
                                            // use seconds as adjusted above.
                                            WindowViewModelPublish(new Dictionary<string, object>
                                            {
                                                { "MediaPlayer", "Play" },
                                                { "Uri", mediaPath },
                                                { "seconds", (double)(mTDetail.box_type == 1 ? mTDetail.seconds : seconds) }
                                            });

                                            AppLogger.Info($"已发送播放命令 - URL: {mediaPath}", "PlayerViewModel");

                                            // Same title format as the download path, built from
                                            // the local episode.
                                            WindowPublish(new Dictionary<string, object>
                                            {
                                                {
                                                    "Title",
                                                    mTDetail.title +
                                                    (mTDetail.box_type == 2
                                                        ? $"  S{episode?.season}:E{episode?.episode}"
                                                        : string.Empty)
                                                }
                                            });

                                            // 更新字幕和音频信息
                                            _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "CtrVideoSubtitle", null },
                                                        { "MTDetail", mTDetail },
                                                        { "Episode", episode },
                                                        { "VideoInfo", VideoInfo }
                                                    }));
                                            // Subtitle refresh, sent after CtrVideoSubtitle, as in
                                            // the other play paths.
                                            _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "CtrSubtitleContent", null },
                                                        { "MTDetail", mTDetail },
                                                        { "Episode", episode },
                                                        { "VideoInfo", VideoInfo }
                                                    }));
                                        }
                                        else
                                        {
                                            // 视频未下载
                                            IsPlayingDownloadedHLS = false;
                                            // Null VideoInfo means nothing chosen yet. The steps
                                            // below check it to know whether an earlier step
                                            // already picked a source.
                                            VideoInfo = null;

                                            // 首先检查是否有HLS分组数据
                                            if (qualityLstModel.hasHLS && qualityLstModel.hlsGroupedFiles != null && qualityLstModel.hlsGroupedFiles.Count > 0)
                                            {
                                                // 如果list为空，需要先转换HLS列表（用于文件匹配等操作）
                                                if (qualityLstModel.list == null || qualityLstModel.list.Count == 0)
                                                {
                                                    // Converted again if needed, since the later
                                                    // matching works on the flat list.
                                                    qualityLstModel.list = ConvertHLSToQualityList(qualityLstModel);
                                                }

                                                // selectedHLS holds a chosen stream. The
                                                // original-file path sets VideoInfo directly
                                                // instead, which skips the later HLS steps.
                                                M3U8Item selectedHLS = null;

                                                // 自动质量层：从HLS列表中查找"自动"质量项
                                                // 在按"最新文件优先"排序后的分组中找 auto 项
                                                var ordered = OrderHlsGroupsByNewestSourceFirst(qualityLstModel.hlsGroupedFiles);
                                                // The auto-quality fallback comes from the groups
                                                // ordered newest file first. In each group it takes
                                                // the last valid item whose quality is "auto",
                                                // trimmed and in any case, or whose fileQuality is
                                                // Auto. Free users (isvip 0) see only items with
                                                // vip_only 0, and the first group with a match wins.
                                                M3U8Item autoItem = null;
                                                foreach (var g in ordered)
                                                {
                                                    if (g.qualityList == null || g.qualityList.Count == 0)
                                                        continue;
                                                    var validItems = g.qualityList.Where(x => x.hasValidURL).ToList();
                                                    if (App.GlobalVariable.UserInfo?.isvip == 0)
                                                        validItems = validItems.Where(x => x.vip_only == 0).ToList();
                                                    var autoInGroup = validItems.LastOrDefault(x =>
                                                        x.quality != null &&
                                                        (x.quality.ToLower().Trim() == "auto" || x.fileQuality == VideoQualityEnum.Auto));
                                                    if (autoInGroup != null)
                                                    {
                                                        autoItem = autoInGroup;
                                                        break;
                                                    }
                                                }

                                                // The remembered quality decides the first choice.
                                                // Auto takes autoItem when one exists. ORG with
                                                // IsRememberORG searches original files. Any other
                                                // quality looks for an exact fileQuality match. ORG
                                                // without IsRememberORG matches neither inner branch
                                                // and leaves the choice to the fallbacks.
                                                var hasStoredQuality = TryGetStoredPlaybackVideoQuality(out var storedQuality);
                                                if (hasStoredQuality)
                                                {
                                                    if (storedQuality == VideoQualityEnum.Auto)
                                                    {
                                                        if (autoItem != null)
                                                            selectedHLS = autoItem;
                                                    }
                                                    else
                                                    {
                                                        // Each group, newest first, offers its orgFile as an
                                                        // HLS item first. Free users skip items with
                                                        // vip_only 1, going on to the next group through
                                                        // continue. When the group has no orgFile item, its
                                                        // last valid ORG entry is used instead.
                                                        if (storedQuality == VideoQualityEnum.ORG && App.GlobalVariable.SettingConstant.IsRememberORG)
                                                        {
                                                            // 先尝试找orgHLSlist中匹配的HLS（按最新文件优先）
                                                            foreach (var hlsGroup in ordered)
                                                            {
                                                            var orgHLS = M3U8ItemFromOrgFile(hlsGroup.orgFile);
                                                            if (orgHLS != null)
                                                            {
                                                                // 若不是 VIP 且该档位需会员则跳过（如高画质过期需会员）
                                                                if (App.GlobalVariable.UserInfo?.isvip == 0 && orgHLS.vip_only == 1)
                                                                    continue;
                                                                selectedHLS = orgHLS;
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                // orgHLSlist中没有，从m3u8解析出的列表中找（按最新文件优先）
                                                                if (hlsGroup.qualityList != null && hlsGroup.qualityList.Count > 0)
                                                                {
                                                                    // Same validity and membership filter as the auto
                                                                    // search.
                                                                    var validItems = hlsGroup.qualityList.Where(x => x.hasValidURL).ToList();
                                                                    if (App.GlobalVariable.UserInfo?.isvip == 0)
                                                                        validItems = validItems.Where(x => x.vip_only == 0).ToList();
                                                                    // LastOrDefault takes the group's last matching
                                                                    // entry.
                                                                    var originalItem = validItems.LastOrDefault(x => x.fileQuality == VideoQualityEnum.ORG);
                                                                    if (originalItem != null)
                                                                    {
                                                                        selectedHLS = originalItem;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                            }
                                                        }
                                                        else if (storedQuality != VideoQualityEnum.ORG)
                                                        {
                                                            // 首先尝试精确匹配选择的质量（从hlsGroupedFiles中查找，按最新文件优先）
                                                            foreach (var hlsGroup in ordered)
                                                            {
                                                                // Exact match on the remembered tier: the last valid
                                                                // entry of the newest group that has one.
                                                                if (hlsGroup.qualityList != null && hlsGroup.qualityList.Count > 0)
                                                                {
                                                                    var validItems = hlsGroup.qualityList.Where(x => x.hasValidURL).ToList();
                                                                    if (App.GlobalVariable.UserInfo?.isvip == 0)
                                                                        validItems = validItems.Where(x => x.vip_only == 0).ToList();
                                                                    var matchedItem = validItems.LastOrDefault(x => x.fileQuality == storedQuality);
                                                                    if (matchedItem != null)
                                                                    {
                                                                        selectedHLS = matchedItem;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // 记住原始画质但没有找到原始画质的HLS：只找 orgFile
                                                if (hasStoredQuality && storedQuality == VideoQualityEnum.ORG
                                                    && App.GlobalVariable.SettingConstant.IsRememberORG && selectedHLS == null)
                                                {
                                                    // ORG is remembered but no ORG stream was found, so
                                                    // the group's original file is played directly. It
                                                    // goes into VideoInfo rather than selectedHLS.
                                                    foreach (var hlsGroup in ordered)
                                                    {
                                                        var orgFile = hlsGroup.orgFile;
                                                        // Groups whose orgFile is missing or has a blank
                                                        // path are skipped.
                                                        if (orgFile != null && !string.IsNullOrWhiteSpace(orgFile.path))
                                                        {
                                                            // 跳过需要会员的原始画质（普通用户会员过期后不应该用原始画质）
                                                            if (App.GlobalVariable.UserInfo?.isvip == 0 && orgFile.vip_only == 1)
                                                                continue;

                                                            // The file is marked original, and a blank quality
                                                            // becomes "org", so the list can show it as the
                                                            // original tier.
                                                            orgFile.original = 1;

                                                            // 确保quality和fileQuality属性正确
                                                            if (string.IsNullOrWhiteSpace(orgFile.quality))
                                                            {
                                                                orgFile.quality = "org";
                                                            }

                                                            // list已经在函数开头转换过了，直接用于文件匹配
                                                            if (qualityLstModel.list == null || qualityLstModel.list.Count == 0)
                                                            {
                                                                // 这种情况不应该发生，但为了安全起见，再次转换
                                                                qualityLstModel.list = ConvertHLSToQualityList(qualityLstModel);
                                                            }

                                                            // 优先尝试按照fid匹配
                                                            QualityItemModel mediaItem = null;
                                                            // Prefers the list's own entry for this file: first
                                                            // an original with the same non-zero fid, then one
                                                            // with the same path, then any original entry. With
                                                            // none, orgFile itself is played.
                                                            if (qualityLstModel.list != null)
                                                            {
                                                                // 先尝试按照fid匹配
                                                                mediaItem = qualityLstModel.list.FirstOrDefault(x =>
                                                                    x.original == 1 && orgFile.fid != 0 && x.fid == orgFile.fid);

                                                                // 如果按fid找不到，尝试按照路径匹配
                                                                if (mediaItem == null)
                                                                {
                                                                    mediaItem = qualityLstModel.list.FirstOrDefault(x =>
                                                                        x.original == 1 && x.path == orgFile.path);
                                                                }

                                                                // 如果还是找不到，查找第一个original == 1的项
                                                                if (mediaItem == null)
                                                                {
                                                                    mediaItem = qualityLstModel.list.FirstOrDefault(x => x.original == 1);
                                                                }
                                                            }

                                                            // 如果list中没有，使用orgFile本身
                                                            var finalVideoInfo = mediaItem ?? orgFile;

                                                            // 确保选中状态正确设置
                                                            if (qualityLstModel.list != null)
                                                            {
                                                                // Selection goes through the list when there is one;
                                                                // otherwise the chosen item is marked by itself.
                                                                DownloadQualityMatcher.ApplySelection(qualityLstModel.list, finalVideoInfo);
                                                            }
                                                            else
                                                            {
                                                                finalVideoInfo.IsSelected = true;
                                                            }

                                                            // VideoInfo is now set, so the auto and first-valid
                                                            // fallbacks below do nothing.
                                                            VideoInfo = finalVideoInfo;
                                                            break;
                                                        }
                                                    }
                                                }

                                                // 如果没找到精确匹配，尝试从所有HLS分组的质量列表中查找任何有效的HLS URL（按最新文件优先）
                                                if (selectedHLS == null && VideoInfo == null && autoItem != null)
                                                {
                                                    // 只有在所有文件都不匹配选择的质量时，才使用自动质量层
                                                    selectedHLS = autoItem;
                                                }

                                                // Fallback order: remembered quality, original file,
                                                // auto, and finally the first valid item of the
                                                // newest group that has one. Example: a remembered
                                                // 4K that is not offered, with an auto entry
                                                // present, plays auto.
                                                if (selectedHLS == null && VideoInfo == null)
                                                {
                                                    foreach (var hlsGroup in ordered)
                                                    {
                                                        if (hlsGroup.qualityList != null && hlsGroup.qualityList.Count > 0)
                                                        {
                                                            var validItems = hlsGroup.qualityList.Where(x => x.hasValidURL).ToList();
                                                            if (App.GlobalVariable.UserInfo?.isvip == 0)
                                                            {
                                                                validItems = validItems.Where(x => x.vip_only == 0).ToList();
                                                            }

                                                            if (validItems.Count > 0)
                                                            {
                                                                // First is taken here, while the other searches
                                                                // above take the last match.
                                                                selectedHLS = validItems.First();
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                // 在质量列表中选中找到的HLS项
                                                if (selectedHLS != null)
                                                {
                                                    // 如果list为空，需要从HLS分组中转换列表（用于文件匹配等操作）
                                                    if (qualityLstModel.list == null || qualityLstModel.list.Count == 0)
                                                    {
                                                        // The selection step below needs the flat list, so
                                                        // it is converted again if empty.
                                                        qualityLstModel.list = ConvertHLSToQualityList(qualityLstModel);
                                                    }

                                                    // 在完整列表中查找与选择的HLS匹配的项
                                                    if (qualityLstModel.list != null)
                                                    {
                                                        // Matches the chosen stream to a list entry by the
                                                        // same m3u8 URL, then by the same fid among entries
                                                        // that have a URL.
                                                        var matchedQuality = qualityLstModel.list.FirstOrDefault(x =>
                                                            !string.IsNullOrWhiteSpace(x.m3u8_url) &&
                                                            x.m3u8_url == selectedHLS.m3u8_url);

                                                        if (matchedQuality == null)
                                                        {
                                                            matchedQuality = qualityLstModel.list.FirstOrDefault(x =>
                                                                x.fid == selectedHLS.fid &&
                                                                !string.IsNullOrWhiteSpace(x.m3u8_url));
                                                        }

                                                        // A matched entry is selected in the list and played
                                                        // as VideoInfo.
                                                        if (matchedQuality != null)
                                                        {
                                                            DownloadQualityMatcher.ApplySelection(qualityLstModel.list, matchedQuality);
                                                            VideoInfo = matchedQuality;
                                                        }
                                                        else
                                                        {
                                                            // With no list entry to match, a minimal selected
                                                            // item is built from the stream's URL, quality, vip
                                                            // flag and fid.
                                                            VideoInfo = new QualityItemModel
                                                            {
                                                                m3u8_url = selectedHLS.m3u8_url,
                                                                quality = selectedHLS.quality,
                                                                vip_only = selectedHLS.vip_only,
                                                                fid = selectedHLS.fid,
                                                                IsSelected = true
                                                            };
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // 列表为空时直接使用HLS信息
                                                        VideoInfo = new QualityItemModel
                                                        {
                                                            m3u8_url = selectedHLS.m3u8_url,
                                                            quality = selectedHLS.quality,
                                                            vip_only = selectedHLS.vip_only,
                                                            fid = selectedHLS.fid,
                                                            IsSelected = true
                                                        };
                                                    }
                                                }
                                            }

                                            // 没有选中HLS时，按记住的画质从列表中选档
                                            if (VideoInfo == null)
                                            {
                                                // Used when no HLS or original source was chosen,
                                                // including every title without HLS groups.
                                                QualityItemModel? playbackChoice = null;

                                                // 记住的画质优先
                                                var quality = VideoQualityEnum.OneK;
                                                // The remembered quality wins; without one the
                                                // target is OneK.
                                                if (TryGetStoredPlaybackVideoQuality(out var q))
                                                    quality = q;
                                                // 空 path/空 m3u8_url 的占位项不算"可用"
                                                var availableList = qualityLstModel.list?
                                                    .Where(x => !string.IsNullOrWhiteSpace(x.path)
                                                             || !string.IsNullOrWhiteSpace(x.m3u8_url))
                                                    .ToList()
                                                    ?? new List<QualityItemModel>();

                                                // Entries with neither a path nor a stream URL are
                                                // dropped, as are VIP-only entries for free users.
                                                if (App.GlobalVariable.UserInfo?.isvip == 0)
                                                    availableList = availableList.Where(x => x.vip_only == 0).ToList();

                                                // 非原始画质时过滤掉原始画质
                                                if (qualityLstModel.hasHLS && quality != VideoQualityEnum.ORG)
                                                    availableList = availableList.Where(x => x.original != 1).ToList();

                                                // 使用质量视图获取档位候选
                                                var byTierPick = availableList.FirstOrDefault(x => x.PlaybackQualityTier == quality);
                                                // Takes the first entry whose PlaybackQualityTier
                                                // equals the target, or else the first usable entry.
                                                // Example: a target of OneK with only 720p and 4K
                                                // usable picks the 720p entry, as it comes first.
                                                if (byTierPick != null)
                                                    playbackChoice = byTierPick;
                                                else if (availableList.Count > 0)
                                                    playbackChoice = availableList.First();

                                                // Stays null when nothing is usable, which leads to
                                                // the NOT AVAILABLE dialog below.
                                                VideoInfo = playbackChoice;

                                                if (VideoInfo != null)
                                                {
                                                    // Marks the chosen entry selected in the list.
                                                    DownloadQualityMatcher.ApplySelection(qualityLstModel.list, VideoInfo);
                                                    DownloadQualityMatcher.FindMatchingListItem(qualityLstModel.list, VideoInfo);
                                                }
                                            }

                                            // 仍然没有，显示提示
                                            if (VideoInfo == null)
                                            {
                                                // Nothing is playable: a tooltip dialog is shown and
                                                // the message ends, with VideoInfo left null.
                                                _dialog.ShowDialog(PrismManager.TooltipView,
                                                    new DialogParameters()
                                                    {
                                                        {"Msg", new CodeMsgModel(){code = 0, msg = "NOT AVAILABLE"}}
                                                    });
                                                return;
                                            }

                                            // 获取剧集的播放进度
                                            var seconds = Episode?.play_progress?.seconds ?? 0;
                                            // For TV, the title lookup is awaited before playing,
                                            // with the same EpisodeSkip rule as above. Here the
                                            // await has no try of its own, so a failed lookup goes
                                            // to the outer catch, and no play command is sent.
                                            if (MTDetail.box_type == 2)
                                            {
                                                var episode_skip = App.Context.RecordGet("EpisodeSkip");
                                                if (episode_skip == null || bool.Parse(episode_skip))
                                                {
                                                    // Awaited here, as in the downloaded-file branch, so
                                                    // an intro-end start point found by the lookup is
                                                    // in seconds before the play command is sent.
                                                    var titleResult = await MbpInterface.TV_episode_title_getAsync(MTDetail.id, Episode.season,
                                                        Episode.episode);
                                                    var episode_title =
                                                        IFHandle.Analyze<EpisodeTitleModel>(titleResult,
                                                            out CodeMsgModel codeMsgModel, "");
                                                    if (episode_title != null)
                                                    {
                                                        EpisodeTitle = episode_title;
                                                        // A saved position before the intro end is moved to
                                                        // it, and the Remember or WholeStory tip is set from
                                                        // start_type.
                                                        if (seconds < EpisodeTitle.start)
                                                        {
                                                            seconds = EpisodeTitle.start;
                                                            MediaPlayerSwitch.HasTip =
                                                                EpisodeTitle.start_type.Equals("my")
                                                                    ? TipType.Remember
                                                                    : TipType.WholeStory;
                                                        }
                                                    }
                                                }
                                            }

                                            // 选中质量层项（与弹窗选中状态一致），必须在请求播放源前先更新列表状态
                                            if (VideoInfo != null)
                                            {
                                                // The popup's selection is brought in line with
                                                // VideoInfo before the play request, and the quality
                                                // view model is told on the dispatcher.
                                                var selectedListItem = DownloadQualityMatcher.FindMatchingListItem(qualityLstModel.list, VideoInfo)
                                                    ?? VideoInfo;
                                                DownloadQualityMatcher.ApplySelection(qualityLstModel.list, selectedListItem);
                                                _ = Application.Current?.Dispatcher.InvokeAsync(() =>
                                                {
                                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                                        .Publish(new KeyDictionary(
                                                            PrismManager.VideoQualityLstViewModel,
                                                            new Dictionary<string, object>
                                                            {
                                                                { nameof(SelectQualityItem), selectedListItem }
                                                            }));
                                                }, DispatcherPriority.Normal);
                                            }

                                            // HLS items play from their m3u8 URL and all others
                                            // from their path. The ?? binds before ?:, so a null
                                            // VideoInfo falls to the path side, which is also
                                            // null.
                                            var currentUri = VideoInfo?.isHLS ?? false ? VideoInfo?.m3u8_url : VideoInfo?.path;

                                            MediaPlayerSwitch.IsBuffering = true;
                                            // IsAudioLoaded is cleared, so the next Flyleaf
                                            // OpenCompleted builds the audio list for the new
                                            // source.
                                            MediaPlayerSwitch.IsAudioLoaded = false;
                                            // Movies resume from MTDetail.seconds and episodes
                                            // from the seconds worked out above.
                                            WindowViewModelPublish(new Dictionary<string, object>
                                            {
                                                { "MediaPlayer", "Play" },
                                                { "Uri", currentUri },
                                                { "seconds", (double)(MTDetail.box_type == 1 ? MTDetail.seconds : seconds) }
                                            });

                                            // Window title with "  S{season}:E{episode}" for TV.
                                            WindowPublish(new Dictionary<string, object>
                                            {
                                                {
                                                    "Title",
                                                    MTDetail.title +
                                                    (MTDetail.box_type == 2
                                                        ? $"  S{Episode?.season}:E{Episode?.episode}"
                                                        : string.Empty)
                                                }
                                            });

                                            // 更新字幕和音频信息
                                            _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "CtrVideoSubtitle", null },
                                                        { "MTDetail", MTDetail },
                                                        { "Episode", Episode },
                                                        { "VideoInfo", VideoInfo }
                                                    }));
                                            // Second subtitle message, the same as in the other
                                            // play paths.
                                            _eventAggregator.GetEvent<MessageSentEvent>()
                                                .Publish(new KeyDictionary(PrismManager.PlayerView,
                                                    new Dictionary<string, object>
                                                    {
                                                        { "CtrSubtitleContent", null },
                                                        { "MTDetail", MTDetail },
                                                        { "Episode", Episode },
                                                        { "VideoInfo", VideoInfo }
                                                    }));
                                        }
                                    }
                                }
                            }
                        }
                        else if (dictionary.ContainsKey("PlaySelectedEpisode"))
                        {
                            // Switches to the chosen episode on the dispatcher with a null
                            // direction, unlike the "Next" used when an episode ends.
                            var selected = dictionary.GetValueOrDefault("PlaySelectedEpisode") as EpisodeItem;
                            if (selected != null)
                            {
                                _ = Application.Current?.Dispatcher.InvokeAsync(() =>
                                {
                                    SwitchToEpisodeViaLoading(selected, null);
                                }, DispatcherPriority.Normal);
                            }
                        }

                        #region SliderProgress
                        else if (dictionary.ContainsKey("SliderProgress"))
                        {
                            // 自定义进度条
                            if (dictionary["SliderProgress"] is System.Windows.Controls.Slider slider)
                                SliderProgress = slider;
                        }
                        #endregion

                        #region WindowState
                        else if (dictionary.GetValueOrDefault("WindowState") is WindowState state)
                        {
                            // Stores the window state and rewrites the first menu entry containing
                            // "Full Screen". A maximized window shows "Exit Full Screen" with that
                            // shortcut; any other state shows "Full Screen" with its own shortcut.
                            MediaPlayerSwitch.WindowState = state;
                            var item = MenuSelection.MenuSelection?.FirstOrDefault(x => x.Header?.Contains("Full Screen") ?? false);
                            if (item != null)
                            {
                                item.Header = MediaPlayerSwitch.WindowState == WindowState.Maximized
                                    ? "Exit Full Screen (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Exit Full Screen")?.Description + ")"
                                    : "Full Screen (" + App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Full Screen")?.Description + ")";
                            }
                        }
                        #endregion

                        #region VideoInfo
                        else if (dictionary.GetValueOrDefault("VideoInfo") is QualityItemModel videoInfo)
                        {
                            // Keeps the current item, so a hot swap can refer back to it.
                            var previous = VideoInfo;
                            VideoInfo = videoInfo;

                            // The quality list is told about the new choice at once, on the
                            // current thread.
                            _eventAggregator.GetEvent<MessageSentEvent>()
                                            .Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>
                                            {
                                                { nameof(SelectQualityItem), videoInfo }
                                            }));

                            // CanHotSwapPlayback decides from the end, error and start flags, the
                            // current position and the URL whether the new source can replace the
                            // playing one in place.
                            var newUri = QualityHotSwapHelper.ResolvePlaybackUrl(VideoInfo);
                            if (QualityHotSwapHelper.CanHotSwapPlayback(
                                    engineSupportsHotSwap: true,
                                    isEnd: MediaPlayerSwitch.IsEnd,
                                    isError: MediaPlayerSwitch.IsError,
                                    isStart: MediaPlayerSwitch.IsStart,
                                    mediaSeconds: MediaPlayerSwitch.MediaTime.TotalSeconds,
                                    url: newUri))
                            {
                                // The swap finishes later, through the HotSwapReady or
                                // HotSwapFailed events handled above, which carry the token.
                                BeginQualityHotSwap(previous, videoInfo, newUri);
                            }
                            else
                            {
                                // 清除任何在途的热切换任务（若有）
                                AbortQualityHotSwap();

                                // Otherwise the new source is opened fresh at the current
                                // position, after any pending swap has been aborted.
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    { "MediaPlayer", "Play" },
                                    { "Uri", newUri },
                                    { "seconds", MediaPlayerSwitch.MediaTime.TotalSeconds }
                                });

                                // The audio flags are reset, so the list is rebuilt when the new
                                // source opens.
                                MediaPlayerSwitch.IsAudioLoaded = false;
                                _initialHlsAudioActivated = false;
                                // 给播放器一小段时间加载新的媒体源
                                await Task.Delay(1000);

                                // 非 Flyleaf 引擎时显示缓冲状态
                                if (!IsFlyleaf)
                                {
                                    // Only non-Flyleaf engines are marked buffering after the
                                    // one-second wait.
                                    MediaPlayerSwitch.IsBuffering = true;
                                }
                                // 对于 Flyleaf 引擎，OpenCompleted 事件会处理 IsBuffering
                            }
                        }
                        else if (dictionary.GetValueOrDefault("AudioInfo") is AudioInfoModel audioInfo)
                        {
                            // Passes a chosen audio track straight to ApplyHlsAudioSelection.
                            ApplyHlsAudioSelection(audioInfo);
                        }
                        #endregion

                        #region IsFocusMode
                        else if (dictionary.GetValueOrDefault("IsFocusMode") is bool focusMode)
                        {
                            // Focus mode is stored and passed on to the subtitle view model.
                            MediaPlayerSwitch.IsFocusMode = focusMode;
                            _eventAggregator.GetEvent<MessageSentEvent>()
                                            .Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                                                                       new Dictionary<string, object>
                                                                       {
                                                                                    { "IsFocusMode", MediaPlayerSwitch.IsFocusMode }
                                                                       }));
                        }
                        else if (dictionary.ContainsKey("UserInteracted"))
                        {
                            // User activity restarts the five-second timer used by the TimeSpan
                            // publish in TimeChanged.
                            operationTime = DateTime.Now;
                        }
                        #endregion

                        #region Brightness
                        else if (dictionary.GetValueOrDefault("Brightness") is double brightness)
                        {
                            // The value is converted to float, and changes smaller than 0.01 are
                            // dropped, so float rounding does not start a message loop. Example:
                            // 0.500 to 0.505 is ignored and 0.500 to 0.51 is sent.
                            var newBrightness = (float)brightness;
                            // 只有当亮度变化时才发送消息（避免精度问题导致的循环）
                            if (Math.Abs(MediaPlayerSwitch.Brightness - newBrightness) >= 0.01f)
                            {
                                MediaPlayerSwitch.Brightness = newBrightness;
                                WindowViewModelPublish(new Dictionary<string, object>
                                {
                                    { "MediaPlayer", "Brightness" },
                                    { "Brightness", MediaPlayerSwitch.Brightness }
                                });
                            }
                        }
                        #endregion

                        #region AudioDelay
                        else if (dictionary.GetValueOrDefault("AudioDelay") is int audioDelaySecond)
                        {
                            // Stores the audio delay in seconds and forwards it to the window view
                            // model.
                            MediaPlayerSwitch.AudioDelaySecond = audioDelaySecond;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                { "MediaPlayer", "AudioDelay" },
                                { "AudioDelay", MediaPlayerSwitch.AudioDelaySecond }
                            });
                        }
                        #endregion

                        #region NetworkCaching
                        else if (dictionary.GetValueOrDefault("NetworkCaching") is uint networkCachingSecond)
                        {
                            // Only a boxed uint matches, so an int value falls through the chain
                            // unhandled.
                            MediaPlayerSwitch.NetworkCachingSecond = networkCachingSecond;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                { "MediaPlayer", "NetworkCaching" },
                                { "NetworkCaching", MediaPlayerSwitch.NetworkCachingSecond }
                            });
                        }
                        #endregion

                        #region IsPosition
                        else if (dictionary.GetValueOrDefault("IsPosition") is bool pause)
                        {
                            // "IsPosition" is stored and forwarded as a Pause command with the
                            // same bool.
                            MediaPlayerSwitch.IsPosition = pause;
                            WindowViewModelPublish(new Dictionary<string, object>
                            {
                                { "MediaPlayer", "Pause" },
                                { "Pause", pause }
                            });
                        }
                        #endregion

                        #region BorwserStart
                        else if (dictionary.ContainsKey("BorwserStart"))
                        {
                            // Only on Flyleaf: the window is set back to Normal and the state is
                            // published under "TrackWidth".
                            if (IsFlyleaf)
                            {
                                MediaPlayerSwitch.WindowState = WindowState.Normal;
                                WindowPublish(new Dictionary<string, object>
                                {
                                    { "TrackWidth", MediaPlayerSwitch.WindowState }
                                });
                            }
                        }
                        #endregion

                        #region Close
                        else if (dictionary.ContainsKey("Close"))
                        {
                            // Aborts any pending quality hot swap, then unsubscribes this handler
                            // from MessageSentEvent. Any error while unsubscribing is swallowed.
                            AbortQualityHotSwap();
                            AppLogger.Info($"[PlayerViewModel] Close received (engine={Engine}) — unsubscribe only", "Player");

                            try
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            }
                            catch { }
                        }
                        #endregion

                        #region HasTip
                        else if (dictionary.GetValueOrDefault("HasTip") is TipType hasTip)
                        {
                            // The Hoppy tip is shown only while buffering; every other tip type is
                            // always applied.
                            if (hasTip == TipType.Hoppy && !MediaPlayerSwitch.IsBuffering)
                                return;
                            MediaPlayerSwitch.HasTip = hasTip;
                        }
                        #endregion

                }
            }
            catch (Exception ex)
            {
                // Logs exceptions from any branch up to the first await; after that, the method
                // runs on as a continuation and exceptions still arrive here.
                AppLogger.Exception(ex, "OnMessageReceived发生异常", "PlayerViewModel");
            }
        }

        #endregion
    }
}
