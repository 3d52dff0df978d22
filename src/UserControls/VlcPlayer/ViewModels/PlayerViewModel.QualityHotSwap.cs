/*
 * Handles HLS audio-track selection and quality hot swaps for the player view model. It does this
 * by publishing command dictionaries through Prism's event aggregator to the window view model of
 * the active engine: Mpv, FFmpeg, or VLC for any other engine. A hot swap raises _hotSwapToken,
 * aborts any swap in flight, shows a switching note and asks the window to play the new URL at the
 * current position. FinishQualityHotSwap applies a result only while its token still matches the
 * latest swap. On failure it restores the previous quality. Quality notes are set on the UI
 * dispatcher, and _qualitySwitchNoteToken ensures that a delayed auto-hide clears only the note it
 * was started for.
 */
using FlyleafLib.MediaFramework.MediaStream;
using LibVLCSharp.Shared;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// Mpv HLS sources delegate to ApplyMpvHlsAudioSelection. Flyleaf HLS sources try an
        /// external-audio switch, then an embedded track with an external fallback, then the
        /// external URL alone. When none of these applies, control falls through to the generic
        /// branches below: a string download_url becomes AddSlave, and a numeric one becomes
        /// SetAudioTrack.
        /// </summary>
        private void ApplyHlsAudioSelection(AudioInfoModel audioInfo)
        {
            if (Engine == PlayerEngine.Mpv && VideoInfo?.isHLS == true)
            {
                ApplyMpvHlsAudioSelection(audioInfo);
                return;
            }

            if (IsFlyleaf && VideoInfo?.isHLS == true)
            {
                // The URL comes from the matched M3U8 item, or from ResolveM3u8Url when no item
                // matched.
                var preferred = HlsAudioTrackMatcher.ResolveM3u8Item(audioInfo, QualityLst);
                var externalUrl = preferred?.m3u8_url
                    ?? HlsAudioTrackMatcher.ResolveM3u8Url(audioInfo, QualityLst);
                if (HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(audioInfo))
                {
                    audioInfo.IsSelected = true;
                    var switchDic = new Dictionary<string, object>
                    {
                        { "MediaPlayer", "SwitchHlsAudio" }
                    };
                    // Optional keys are added only when they have values, so the receiver sees a
                    // missing key rather than an empty one.
                    if (!string.IsNullOrWhiteSpace(externalUrl))
                    {
                        switchDic["PreferredHlsAudioUrl"] = externalUrl;
                    }
                    if (preferred != null)
                    {
                        switchDic["PreferredHlsAudioMap"] = preferred.map;
                        switchDic["PreferredHlsAudioName"] = preferred.name ?? preferred.desc ?? string.Empty;
                    }
                    // StartsWith("http") with OrdinalIgnoreCase also accepts "https" and "HTTP"
                    // master URLs, but rejects local paths.
                    if (!string.IsNullOrWhiteSpace(VideoInfo?.m3u8_url)
                        && VideoInfo.m3u8_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        switchDic["HlsMasterUrl"] = VideoInfo.m3u8_url;
                    }
                    // The embedded track id is sent alongside the external URL, so the receiver
                    // can use either one.
                    if (TryGetStreamTrackId(audioInfo.download_url, out var streamId))
                    {
                        switchDic["EmbeddedTrackId"] = streamId;
                    }
                    WindowViewModelPublish(switchDic);
                    return;
                }

                // The embedded track is preferred here, and the external playlist is passed only
                // as FallbackUri.
                if (TryGetStreamTrackId(audioInfo.download_url, out var trackId))
                {
                    var dic2 = new Dictionary<string, object>
                    {
                        { "MediaPlayer", "SetAudioTrack" },
                        { "ID", trackId }
                    };
                    if (!string.IsNullOrWhiteSpace(externalUrl))
                    {
                        dic2["FallbackUri"] = externalUrl;
                    }
                    WindowViewModelPublish(dic2);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(externalUrl))
                {
                    var dic3 = new Dictionary<string, object>
                    {
                        { "MediaPlayer", "SwitchHlsAudio" },
                        { "PreferredHlsAudioUrl", externalUrl }
                    };
                    if (preferred != null)
                    {
                        dic3["PreferredHlsAudioMap"] = preferred.map;
                        dic3["PreferredHlsAudioName"] = preferred.name ?? preferred.desc ?? string.Empty;
                    }
                    if (!string.IsNullOrWhiteSpace(VideoInfo?.m3u8_url)
                        && VideoInfo.m3u8_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        dic3["HlsMasterUrl"] = VideoInfo.m3u8_url;
                    }
                    WindowViewModelPublish(dic3);
                    return;
                }
            }

            // A string download_url is always published as AddSlave, even a numeric string such as
            // "3". The `as string` cast returns null for boxed numbers, so those reach the
            // track-id branch instead.
            var url = audioInfo.download_url as string;
            if (url != null)
            {
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    { "MediaPlayer", "AddSlave" },
                    { "Uri", url }
                });
                return;
            }

            if (TryGetStreamTrackId(audioInfo.download_url, out var vlcTrackId))
            {
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    { "MediaPlayer", "SetAudioTrack" },
                    { "ID", vlcTrackId }
                });
            }
        }

        /// <summary>
        /// Accepts int, long and double directly; a double is truncated, so 2.9 gives 2. Any other
        /// non-null value is formatted as text and parsed, so "7" gives 7 and "abc" returns false
        /// with id left at 0.
        /// </summary>
        private static bool TryGetStreamTrackId(object url, out int id)
        {
            id = 0;
            if (url is int intVal)
            {
                id = intVal;
                return true;
            }

            if (url is long longVal)
            {
                id = (int)longVal;
                return true;
            }

            if (url is double dblVal)
            {
                id = (int)dblVal;
                return true;
            }

            return url != null && int.TryParse($"{url}", out id);
        }

        /// <summary>
        /// Returns 0 when the key is missing, its value is null, or Convert.ToInt32 throws. For
        /// example, "12" gives 12, while "x" throws FormatException and gives 0.
        /// </summary>
        private static int ReadHotSwapToken(Dictionary<string, object> dic)
        {
            if (!dic.TryGetValue("HotSwapToken", out var raw) || raw == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private void BeginQualityHotSwap(QualityItemModel previous, QualityItemModel target, string url)
        {
            // The previous quality is kept only for the first swap in a chain. If swaps A→B and
            // then B→C both run before either finishes, a failure restores A, not B.
            if (_hotSwapPrevious == null)
            {
                _hotSwapPrevious = previous;
            }

            _hotSwapTarget = target;
            // Every new swap gets a higher token, so results reported for an earlier swap no
            // longer match.
            _hotSwapToken++;
            var token = _hotSwapToken;
            _hotSwapRefreshAudio = true;

            // The abort is published before HotSwapPlay, so the window drops any earlier swap
            // before starting this one.
            WindowViewModelPublish(new Dictionary<string, object>
            {
                { "MediaPlayer", "HotSwapAbort" }
            });

            // A delay of 0 starts no auto-hide, so the note stays until the finish note replaces
            // it.
            ShowQualitySwitchNote(QualityHotSwapHelper.FormatSwitchingNote(target), 0);

            // For example, if playback is running at 120.4 s, the swap is requested at 121.4 s. A
            // paused player, or one at position 0, keeps its position unchanged.
            var wasPlaying = MediaPlayerSwitch.IsPlaying;
            var seconds = MediaPlayerSwitch.MediaTime.TotalSeconds;
            // 补偿网络缓冲损耗：切换往往需要重新加载视频源与缓冲，带来一定时延
            if (wasPlaying && seconds > 0)
            {
                // 向前加 1 秒，抵消加载新链接、缓冲、寻址等过程消耗的时间，减少画面底跳
                seconds += 1;
            }

            // The token travels with the request so that the outcome can be matched against
            // _hotSwapToken. The volume is truncated to an int.
            WindowViewModelPublish(new Dictionary<string, object>
            {
                { "MediaPlayer", "HotSwapPlay" },
                { "Uri", url },
                { "seconds", seconds },
                { "rate", _playbackRate },
                { "HotSwapToken", token },
                { "WasPlaying", wasPlaying },
                { "Volume", (int)MediaPlayerSwitch.Volume }
            });
        }

        /// <summary>
        /// Results are applied on the UI dispatcher. On success, the target becomes VideoInfo; if
        /// there is no target, the label of the selected list item is shown, or the fixed text when
        /// that label is blank. On failure, buffering is cleared, the earlier play state is
        /// restored, and the previous quality is selected again. The failure note hides after 4
        /// seconds.
        /// </summary>
        private void FinishQualityHotSwap(bool success, int token, string reason, Dictionary<string, object> audioState = null)
        {
            void Apply()
            {
                // Example: swap A gets token 5 and swap B gets token 6. A late result carrying
                // token 5 is ignored here.
                if (token != _hotSwapToken)
                {
                    return;
                }

                if (success)
                {
                    string selectedContent;
                    if (_hotSwapTarget != null)
                    {
                        selectedContent = QualityHotSwapHelper.FormatQualityLabel(_hotSwapTarget);
                        VideoInfo = _hotSwapTarget;
                    }
                    else
                    {
                        selectedContent = QualityHotSwapHelper.FormatQualityLabel(QualityLst?.list?.FirstOrDefault(x => x.IsSelected));
                        if (string.IsNullOrWhiteSpace(selectedContent))
                        {
                            selectedContent = "已切换";
                        }
                    }

                    // 提前恢复播放状态
                    if (audioState != null && audioState.TryGetValue("WasPlaying", out var pRaw) && pRaw is bool wasPlaying)
                    {
                        MediaPlayerSwitch.IsPlaying = wasPlaying;
                    }

                    _hotSwapPrevious = null;
                    _hotSwapTarget = null;

                    // NaN means ShowQualitySwitchNote starts no hide timer, so the switched note
                    // stays until another note replaces it.
                    ShowQualitySwitchNote(QualityHotSwapHelper.FormatSwitchedNote(selectedContent), double.NaN);
                    return;
                }

                MediaPlayerSwitch.IsBuffering = false;

                if (audioState != null && audioState.TryGetValue("WasPlaying", out var pRawFail) && pRawFail is bool wasPlayingFail)
                {
                    MediaPlayerSwitch.IsPlaying = wasPlayingFail;
                    if (wasPlayingFail)
                    {
                        // An explicit Play is sent only when playback was running before the swap;
                        // a paused player stays paused.
                        WindowViewModelPublish(new Dictionary<string, object> { { "MediaPlayer", "Play" } });
                    }
                }

                // The previous quality is restored, in the quality list and for playback.
                if (_hotSwapPrevious != null)
                {
                    // The previous item is re-selected in the quality list and also becomes
                    // VideoInfo again.
                    SelectQualityItem(_hotSwapPrevious);
                    VideoInfo = _hotSwapPrevious;
                }

                _hotSwapPrevious = null;
                ShowQualitySwitchNote(QualityHotSwapHelper.FormatFailedNote(reason), 4);
            }

            // Without an Application dispatcher the update runs inline on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Apply();
                return;
            }

            if (dispatcher.CheckAccess())
            {
                Apply();
            }
            else
            {
                // Invoke blocks the caller until Apply has finished on the UI thread.
                dispatcher.Invoke(Apply);
            }
        }

        /// <summary>
        /// When nothing has ever been swapped (no target, no previous, token 0), only the abort
        /// message is sent. Otherwise the token is raised so that late results are ignored, the
        /// note token is raised so that pending hide timers do nothing, and the note is cleared.
        /// </summary>
        private void AbortQualityHotSwap()
        {
            if (_hotSwapTarget == null && _hotSwapPrevious == null && _hotSwapToken == 0)
            {
                WindowViewModelPublish(new Dictionary<string, object>
                {
                    { "MediaPlayer", "HotSwapAbort" }
                });
                return;
            }

            _hotSwapToken++;
            _hotSwapTarget = null;
            _hotSwapPrevious = null;
            _qualitySwitchNoteToken++;
            QualitySwitchNote = null;
            WindowViewModelPublish(new Dictionary<string, object>
            {
                { "MediaPlayer", "HotSwapAbort" }
            });
        }

        private void ShowQualitySwitchNote(string text, double hideAfterSeconds)
        {
            // The note token is raised before the timer starts, so the timer captures this note's
            // token. Any later note, or an abort, makes that timer a no-op.
            void Apply()
            {
                _qualitySwitchNoteToken++;
                QualitySwitchNote = text;
                MediaPlayerSwitch.HasTip = TipType.None;

                // An empty text or a NaN delay starts no timer.
                if (!double.IsNaN(hideAfterSeconds) && !string.IsNullOrEmpty(text))
                {
                    // The returned task is discarded, so the caller does not wait for the delay.
                    _ = AutoHideQualityNoteAsync(_qualitySwitchNoteToken, hideAfterSeconds);
                }
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                Apply();
                return;
            }

            dispatcher.Invoke(Apply);
        }

        private async Task AutoHideQualityNoteAsync(int token, double seconds)
        {
            // 0 or less keeps the note until the next note replaces it.
            if (seconds <= 0)
            {
                return;
            }

            // With ConfigureAwait(false) the code resumes on a pool thread, which is why the note
            // is cleared through the dispatcher below.
            await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher the note is left as it is.
            if (dispatcher == null)
            {
                return;
            }

            await dispatcher.InvokeAsync(() =>
            {
                // Only the note this timer was started for is hidden; a newer note stays.
                if (token == _qualitySwitchNoteToken)
                {
                    QualitySwitchNote = null;
                }
            });
        }

        /// <summary>
        /// Marks the item as the selected quality in the quality list (VideoQualityLstViewModel).
        /// </summary>
        private void SelectQualityItem(QualityItemModel item)
        {
            // The message is addressed to the quality-list view model key, with the payload stored
            // under the key "SelectQualityItem".
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>
            {
                { nameof(SelectQualityItem), item }
            }));
        }

        /// <summary>
        /// Commands go to whichever engine is current at the moment of the call.
        /// </summary>
        private void WindowViewModelPublish(Dictionary<string, object> dic)
        {
            WindowViewModelPublishTo(Engine, dic);
        }

        private void WindowViewModelPublishTo(PlayerEngine engine, Dictionary<string, object> dic)
        {
            // Mpv and FFmpeg map to their own view models; every other engine value maps to the
            // VLC view model.
            var viewModelName = engine switch
            {
                PlayerEngine.Mpv => PrismManager.PlayerMpvWindowViewModel,
                PlayerEngine.FFmpeg => PrismManager.PlayerFFmpegWindowViewModel,
                _ => PrismManager.PlayerVlcWindowViewModel
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(viewModelName, dic));
        }

        /// <summary>
        /// Same engine mapping as WindowViewModelPublish, but the message is addressed to the
        /// window key rather than its view model.
        /// </summary>
        private void WindowPublish(Dictionary<string, object> dic)
        {
            WindowPublishTo(Engine, dic);
        }

        private void WindowPublishTo(PlayerEngine engine, Dictionary<string, object> dic)
        {
            var windowName = engine switch
            {
                PlayerEngine.Mpv => PrismManager.PlayerMpvWindow,
                PlayerEngine.FFmpeg => PrismManager.PlayerFFmpegWindow,
                _ => PrismManager.PlayerVlcWindow
            };
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(windowName, dic));
        }
    }
}
