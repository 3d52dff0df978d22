/*
 * Partial player view model that turns Prism event-aggregator messages into player state and
 * outgoing messages. It builds the audio track list for the player view, loads the quality list
 * and aligns it with a download task, settles the outcome of quality hot swaps, and shows a switch
 * note that hides itself after a delay. It also dispatches incoming command messages: play
 * requests, subtitle files, speed, HTML import, time ticks, next-episode prompts and track-loaded
 * signals. Server calls go through IFHandle.PostAsync, and their continuations hand results back
 * to the UI dispatcher, which republishes them as KeyDictionary messages. VideoInfo, QualityLst,
 * MTDetail, Episode and the hot-swap fields (_hotSwapToken, _hotSwapTarget, _hotSwapPrevious) are
 * shared. The result handlers expect those hot-swap fields to have been set by whatever started
 * the swap, and they clear target and previous themselves.
 */
using CefSharp.DevTools.Browser;
using CefSharp.DevTools.Network;
using CefSharp.DevTools.Page;
using CefSharp.Wpf;
using CefSharp;
using Downloader;
using FlyleafLib;
using FlyleafLib.Controls.WPF;
using FlyleafLib.MediaEngine;
using FlyleafLib.MediaFramework.MediaFrame;
using FlyleafLib.MediaFramework.MediaRemuxer;
using FlyleafLib.MediaFramework.MediaStream;
using FlyleafLib.Plugins;
using Kveer.XmlRPC;
using Prism.Common;
using Prism.Services.Dialogs;
using LibVLCSharp.Shared;
using DalroTia.FlyleafHost;
using DalroTia.Resources.Constant;
using DalroTia.Resources.Extensions.Player;
using DalroTia.Resources.MyControl.Custom;
using DalroTia.Resources.Services;
using DalroTia.Resources;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Helper.MPV;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.ConvertControl.ViewModels;
using DalroTia.Resources.UserControls.CrashControl;
using DalroTia.Resources.UserControls.Download;
using DalroTia.Resources.UserControls.Download.ViewModels;
using DalroTia.Resources.UserControls.OTAControl;
using DalroTia.Resources.UserControls.UploadControl.ViewModels;
using DalroTia.Resources.UserControls.VLCPlayer.ViewModels;
using DalroTia.Resources.UserControls.YCDialog.ViewModels;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using LibView = DalroTia.Resources.Views;
using Timer = System.Timers.Timer;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// Acts only on messages keyed PlayerView that carry a non-empty "StreamsData" collection;
        /// every other message is ignored. It merges the streams the engine reports with the
        /// server's audio list and publishes the merged list as "CtrVideoAudio". Local tracks
        /// always come first. Server tracks are appended only for non-HLS video; for HLS, the local
        /// tracks are enriched from the M3U8 entries instead.
        /// </summary>
        private void Handle(MessageSentEvent message)
        {
            var values = message.Values;

            if (values.Key == PrismManager.PlayerView)
            {
                // A null or empty collection sends no request, so nothing is published for that
                // message.
                var streams = values.Get<ObservableCollection<AudioStream>>("StreamsData");
                if (streams?.Count > 0)
                {
                    // The continuation runs without being marshalled to the UI thread, which is
                    // why the HLS selection step further down goes through Dispatcher.Invoke.
                    IFHandle.PostAsync("player/audioList", new()
                    {
                        {
                            "url",
                            VideoInfo.VideoUrl
                        }
                    }).ContinueWith((t) =>
                    {
                        // Each engine stream is mapped to an AudioInfoModel before any server data
                        // is read, so local tracks keep their engine order.
                        var audioResult = streams.Cast<AudioStream>().Select((media) => MediaToAudioModel(media)).ToList();
                        // Reads the "audio_list" field of the response; the discarded out value is
                        // not needed here.
                        var list = IFHandle.Analyze<List<AudioInfoModel>>(t.Result, out var _, "audio_list");
                        var result = new List<AudioInfoModel>();
                        if (audioResult?.Count > 0)
                        {
                            // Every local track gets the video's dateline as its add time, or 0
                            // when VideoInfo is null.
                            audioResult.ForEach(x=>x.add_time=VideoInfo?.dateline??0);
                            // Deduplication runs before the M3U8 matching, so each surviving track
                            // is matched and enriched once.
                            var deduplicatedAudio = DeduplicateAudioTracks(audioResult);
                            if (VideoInfo?.isHLS == true)
                            {
                                // Tracks with no matching M3U8 entry are kept unchanged; an empty
                                // M3U8 list skips enrichment entirely.
                                var m3u8AudioList = GetM3U8AudioList();
                                if (m3u8AudioList.Count > 0)
                                {
                                    foreach (var audioModel in deduplicatedAudio)
                                    {
                                        var matchingM3u8Item = MatchAudioWithM3U8Item(audioModel, m3u8AudioList);
                                        if (matchingM3u8Item != null)
                                        {
                                            EnhanceAudioInfoWithM3U8(audioModel, matchingM3u8Item);
                                        }
                                    }
                                }
                            }

                            result.AddRange(deduplicatedAudio);
                        }
                        // Server tracks are skipped for HLS, so the HLS list holds only the
                        // deduplicated, enriched local tracks.
                        if (VideoInfo?.isHLS != true && list?.Count > 0)
                        {
                            foreach (var item in list)
                            {
                                // 对于服务器返回的数据，如果frequency是"48000 Hz"格式，需要转换为"48"格式
                                if (item.frequency?.Contains(" Hz") == true)
                                {
                                    // Converts Hz to kHz text, for example "48000 Hz" to 48000 to
                                    // "48", and "44100 Hz" to "44.1". A value that fails to parse
                                    // or is not positive leaves the original string, " Hz"
                                    // included.
                                    if (double.TryParse(item.frequency.Replace(" Hz", ""), out var frequencyValue) && frequencyValue / 1000 > 0)
                                    {
                                        item.frequency = $"{frequencyValue / 1000}";
                                    }
                                }
                            }
                            result.AddRange(list);
                        }

                        var audioModel = new AudioLstModel()
                        {
                            audio_list = result
                        };

                        // The first merged entry is marked selected. An empty result selects
                        // nothing, but the empty list is still published below.
                        var model = audioModel.audio_list.FirstOrDefault();
                        if (model != null) model.IsSelected = true;

                        // The default HLS track is activated only for the Flyleaf engine and only
                        // while _initialHlsAudioActivated is false. The hot-swap success path
                        // resets that flag to false when switching from non-HLS to HLS.
                        if (IsFlyleaf)
                        {
                            // 如果是HLS视频且尚未初始化音频，则在加载音频信息时激活默认“最佳”音频
                            if (VideoInfo?.isHLS == true && !_initialHlsAudioActivated)
                            {
                                var defaultTrack = PickDefaultHlsAudioTrack(audioModel.audio_list);
                                if (defaultTrack != null)
                                {
                                    defaultTrack.IsSelected = true;
                                    // Invoke is synchronous, so the track is applied on the UI
                                    // thread before the list message below is published.
                                    Application.Current?.Dispatcher.Invoke(() =>
                                    {
                                        ApplyHlsAudioSelection(defaultTrack);
                                    });
                                }
                            }
                        }

                        // 发送给UI控件显示音频列表（适用于所有引擎）
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new()
                        {
                            {
                                "CtrVideoAudio",
                                audioModel
                            }
                        }));
                    });
                }
                return;
            }
        }

        /// <summary>
        /// 加载全部可选画质列表（含 HLS 档位），并在完成后通知画质 ViewModel 刷新选中态：
        /// 若指定了下载任务且列表可匹配，优先使用下载时的 QualityItem 进行选中。
        /// 同时发送 CtrVideoQuality / MTDetail / Episode / SelectedQualityItem 四组消息给画质控制器。
        /// </summary>
        public void QualityList(EntityDownloadItem downloadItem)
        {
            // Missing values are sent as 0: subject_type when it is null, and episode when Episode
            // is null.
            IFHandle.PostAsync("video/allQualityList", new()
            {
                {
                    "fid",
                    MTDetail.id
                },
                {
                    "type",
                    MTDetail.subject_type ?? 0
                },
                {
                    "episode",
                    Episode?.episode ?? 0
                },
                {
                    "url",
                    GetVideoUrl()
                }
            }).ContinueWith((t) =>
            {
                var qualityLst = IFHandle.Analyze<QualityLstModel>(t.Result, out var _, "");
                if (qualityLst != null)
                {
                    // 处理HLS格式
                    QualityLstModel.ParseHLSFromList(qualityLst, t.Result);

                    // 将hls_list转换为可下载的QualityItemModel，并一起通知ViewModel刷新。
                    if (qualityLst.hasHLS && (qualityLst.list == null || qualityLst.list.Count == 0))
                    {
                        // HLS tiers are converted into ordinary quality items only when the plain
                        // list is empty, so an existing list is never overwritten.
                        qualityLst.list = ConvertHLSToQualityList(qualityLst);
                    }
                }
                else
                {
                    // When the response cannot be parsed, the list falls back to a single entry
                    // holding the download task's own QualityItem.
                    qualityLst = new QualityLstModel
                    {
                        list = new List<QualityItemModel> { downloadItem.QualityItem }
                    };
                }

                // 先校验/更新当前画质列表的下载状态，并尽量与下载任务的QualityItem直接对齐。
                // 这里不要预先回退到 list.First()，否则会把第一个普通视频项误判为当前项。
                MatchDownloadedItemsWithQualityList(qualityLst, MTDetail, Episode);

                // A first match is attempted here on the worker thread, after the downloaded-state
                // update, so the list already carries the selection before it is handed to the
                // dispatcher.
                QualityItemModel matchingItem = null;
                if (qualityLst.list != null && qualityLst.list.Count > 0 && downloadItem.QualityItem != null)
                {
                    matchingItem = DownloadQualityMatcher
                        .FindMatchingListItem(qualityLst.list, downloadItem.QualityItem);

                    if (matchingItem != null)
                    {
                        DownloadQualityMatcher.ApplySelection(qualityLst.list, matchingItem);
                    }
                }

                // Matching runs again on the UI thread. A match found there replaces the earlier
                // one; otherwise the worker-thread match, possibly null, is published.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (qualityLst.list != null && downloadItem.QualityItem != null)
                    {
                        var selectedItem = DownloadQualityMatcher
                            .FindMatchingListItem(qualityLst.list, downloadItem.QualityItem);

                        if (selectedItem != null)
                        {
                            DownloadQualityMatcher.ApplySelection(qualityLst.list, selectedItem);
                            matchingItem = selectedItem;
                        }
                    }

                    // All four values travel in one message, so the quality controller receives
                    // the list, the context and the selected item together.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new()
                    {
                        {
                            "CtrVideoQuality",
                            qualityLst
                        },
                        {
                            "MTDetail",
                            MTDetail
                        },
                        {
                            "Episode",
                            Episode
                        },
                        {
                            "SelectedQualityItem",
                            matchingItem
                        }
                    }));
                });
            });
        }

    /// <summary>
    /// 热切换画质结果处理：成功时恢复播放状态，失败时回退到之前的画质
    /// </summary>
    /// <param name="token">操作令牌</param>
    /// <param name="success">是否切换成功</param>
    /// <param name="audioState">音频状态</param>
    /// <param name="reason">失败原因</param>
    private void HandleHotSwapQualityResult(int token, bool success, Dictionary<string, object>? audioState, string? reason)
    {
        // Everything runs on the UI thread through InvokeAsync, so results may arrive from any
        // thread.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // A token of 0 skips the staleness check. Any other token must equal the current
            // _hotSwapToken: if swap 3 was superseded by swap 4, a late result for 3 is dropped
            // here.
            if (token != 0 && token != _hotSwapToken)
            {
                return;
            }

            // Both fields are captured and then cleared before branching, so neither the success
            // path nor the failure path leaves a pending target or previous. The target falls back
            // to the current VideoInfo.
            var previousVideoInfo = _hotSwapPrevious;
            var targetVideoInfo = _hotSwapTarget ?? VideoInfo;
            _hotSwapTarget = null;
            _hotSwapPrevious = null;

            if (success)
            {
                // 1. 恢复UI状态
                MediaPlayerSwitch.IsBuffering = false;
                // Leaves focus mode before the subtitle component is told the same thing below.
                MediaPlayerSwitch.IsFocusMode = false;

                // 2. 非 Mpv 引擎恢复播放
                if (Engine != PlayerEngine.Mpv)
                {
                    // The Mpv engine is left to resume on its own; the other engines are restarted
                    // through IsStart.
                    MediaPlayerSwitch.IsStart = true;
                }

                // 3. 恢复音频状态
                if (audioState?.GetValueOrDefault("Volume") is int volume)
                    MediaPlayerSwitch.Volume = volume;
                if (audioState?.GetValueOrDefault("Mute") is bool mute)
                    MediaPlayerSwitch.Mute = mute;

                // 4. 通知字幕组件热切换结束并处理字幕
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new()
                {
                    {
                        "IsFocusMode",
                        false
                    }
                }));
                // Marks that the audio list must be refreshed after the swap; the flag is read
                // outside this method.
                _hotSwapRefreshAudio = true;

                // Only a switch from non-HLS to HLS resets the audio flags, so the next audio load
                // can activate a default HLS track again.
                if (targetVideoInfo != null && previousVideoInfo != null &&
                    targetVideoInfo.isHLS && !previousVideoInfo.isHLS)
                {
                    // 切到 HLS 时复位初始音频激活标记，确保音频列表重新加载
                    _initialHlsAudioActivated = false;
                    MediaPlayerSwitch.IsAudioLoaded = false;
                }

                // When a reload is needed, two messages go out: one for the subtitle list and one
                // for the subtitle content, each with a null control value plus the current
                // context.
                if (QualityHotSwapHelper.ShouldReloadSubtitles(previousVideoInfo, targetVideoInfo))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new()
                    {
                        {
                            "CtrVideoSubtitle",
                            null
                        },
                        {
                            "MTDetail",
                            MTDetail
                        },
                        {
                            "Episode",
                            Episode
                        },
                        {
                            "VideoInfo",
                            VideoInfo
                        }
                    }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new()
                    {
                        {
                            "CtrSubtitleContent",
                            null
                        },
                        {
                            "MTDetail",
                            MTDetail
                        },
                        {
                            "Episode",
                            Episode
                        },
                        { "VideoInfo", VideoInfo }
                    }));
                }

                // A successful swap shows a note that hides after 1.5 seconds.
                ShowQualitySwitchNote(QualityHotSwapHelper.FormatSuccessNote(), 1.5);
                return;
            }

            // 如果有旧视频信息，回退到旧视频
            if (previousVideoInfo != null)
            {
                // On failure with a known previous video, VideoInfo is restored and the quality
                // list is asked to reselect it. Without a previous video only the failure note is
                // shown.
                VideoInfo = previousVideoInfo;

                // 通知画质列表恢复之前的画质
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new()
                {
                    {
                        "SelectQualityItem",
                        previousVideoInfo
                    }
                }));
            }

            // The failure note stays for 4 seconds, longer than the success note.
            ShowQualitySwitchNote(QualityHotSwapHelper.FormatFailedNote(reason), 4d);
        });
    }

    /// <summary>
    /// 显示热切换画质切换提示
    /// </summary>
    /// <param name="text">提示文本</param>
    /// <param name="hideAfterSeconds">几秒后自动隐藏，0 或负数则常驻</param>
    private void ShowQualitySwitchNote(string? text, double hideAfterSeconds = 0d)
    {
        // The token is bumped and the text set on the UI thread, so these two steps are ordered
        // with any other note update that goes through the dispatcher.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // 进入新的提示周期时都递增 token；自动隐藏回调会校验该值，旧定时器不会清掉新提示。
            var noteToken = ++_qualitySwitchNoteToken;
            QualitySwitchNote = text;
            // Zero or a negative value keeps the note until another call replaces it.
            if (hideAfterSeconds <= 0) return;

            // The delay runs off the UI thread. If Application.Current is gone when it ends, for
            // example during shutdown, nothing is hidden.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(hideAfterSeconds)).ConfigureAwait(false);
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        // 只隐藏当前提示，不影响后续文本。
                        if (noteToken == _qualitySwitchNoteToken)
                        {
                            QualitySwitchNote = null;
                        }
                    });
                }
            });
        });
    }

    /// <summary>
    /// Handles three message families in order: commands keyed by this view model's resource path,
    /// playback updates keyed PlayerViewModel, and "TracksLoadedKernel". Each family returns once
    /// handled. Within the first family, the sub-keys form an if/else-if chain, so only the first
    /// matching key is processed.
    /// </summary>
    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.TryGetValue("Resource/UserControls/VlcPlayer/ViewModels/PlayerViewModel", out Dictionary<string, object> lstDic))
        {
            if (lstDic.TryGetValue("StateSwitch", out object state))
            {
                // A state switch sets the media state and ends processing of this message.
                MediaPlayerSwitch.State = (MediaStates)state;
                return;
            }
            if (lstDic.TryGetValue("PublishWindow", out object publishVolume))
            {
                // The old setting is captured before the overwrite, so the current volume is
                // recorded only when remembering the volume goes from off to on.
                var tmp = App.GlobalVariable.SettingConstant.IsRememberVolumeLevel;
                App.GlobalVariable.SettingConstant.SettingConstantOverwrite();
                if (tmp != true && App.GlobalVariable.SettingConstant.IsRememberVolumeLevel)
                {
                    App.Context.RecordSet("Volume", (int)MediaPlayerSwitch.Volume); // 会被读取到缓存里，需要覆盖一下
                }
                return;
            }

            if (lstDic.TryGetValue("VlcPlayerControl", out object stateKeyValue))
            {
                // The payload must be a (string, object) tuple, which is forwarded to the VLC
                // control under "StateSwitch".
                MediaPlayerService.VlcPlayerControl("StateSwitch",((string,object))stateKeyValue);
                return;
            }

            // Main playback request. It resolves VideoInfo and QualityLst from the dialog
            // parameters, picks an HLS tier when groups exist, fixes the dateline, collects HLS
            // audio, and then publishes one "CtrPlayerView" message for the window.
            if (lstDic.TryGetValue("MediaPlay", out object mediaPlay)) //点击event li
            {
                var param = mediaPlay as DialogParameters;
                if (param == null) return; // 如果不是 DialogParameters 类型，直接返回

                QualityLstModel __qualityLstModel = param.GetValue<QualityLstModel>("QualityLst");

                bool sameQualityRefresh = false;
                bool hotSwapMpvVideo = false;
                bool prefersOrgFile = false;
                
                // Three cases follow: no MediaType (sub-list, quality or subtitle switch), Loading
                // true (clear and wait), or a loaded result that supplies the quality list.
                LoadingModel mediaType = param.GetValue<LoadingModel>("MediaType");
                if (mediaType == null) //右侧子播放列表、画质切换、字幕切换
                {
                    QualityLst = null;
                    VideoInfo = null;
                    // Both flags count only when the parameter is explicitly true; a missing value
                    // means false.
                    sameQualityRefresh = param.GetValue<bool?>("SameQualityRefresh") == true;
                    hotSwapMpvVideo = param.GetValue<bool?>("HotSwapMpvVideo") == true;
                    // HLS 换画质时 videoinfo.origin_file 可能仍是旧版；先记下是否优先用 org_file，用户点「原始」选项等
                    if (__qualityLstModel != null && EventSub.GoalQualityMenu && !sameQualityRefresh)
                    {
                        // The quality-menu flag is consumed only when the chosen label maps to
                        // VideoQualityEnum.One. The original file is then preferred, both here and
                        // in the foreign-file path.
                        if (VideoQualityExtensions.FromQualityLabel(__qualityLstModel.quality) == VideoQualityEnum.One)
                        {
                            prefersOrgFile = true;
                            EventSub.GoalQualityMenu = false;
                            EventSub.PreferOrgInForeignFile = true;
                        }
                    }
                }
                else if (mediaType.Loading == true)
                {
                    // While loading, the state is cleared so stale data cannot be played.
                    QualityLst = null;
                    VideoInfo = null;
                }
                else
                {
                    EventSub.StyleFoilPick = null;
                    // 标题 id=-1：HLS 梯队列表；勿与换分单/剧集视频的 -1 混淆，多返回的换分单/剧集仍要解析
                    if (MTDetail?.id == -1 && QualityLst?.hlsGroupedFiles?.Count > 0 && mediaType.TitleId == -1)
                    {
                        // The list is rebuilt with only the reordered groups and the existing
                        // videoinfo; its other fields are dropped.
                        QualityLst = new QualityLstModel
                        {
                            hlsGroupedFiles = OrderHlsGroupsByNewestSourceFirst(QualityLst.hlsGroupedFiles),
                            videoinfo = QualityLst.videoinfo
                        };
                        VideoInfo = QualityLst?.videoinfo;
                        EventSub.MediaFileSubid = null;
                        // The goal resolution is consumed: One turns on the original-file
                        // preference and resets the goal to OneK.
                        if (EventSub.GoalResRelValue == VideoQualityEnum.One)
                        {
                            prefersOrgFile = true;
                            EventSub.GoalResRelValue = VideoQualityEnum.OneK;
                            EventSub.PreferOrgInForeignFile = true;
                        }
                    }
                    else
                    {
                        QualityLst = __qualityLstModel;
                        VideoInfo = QualityLst?.videoinfo;
                    }
                }
                
                // When none of the branches produced a VideoInfo, the one passed in the parameters
                // is used.
                if (VideoInfo == null) VideoInfo = param.GetValue<QualityItemModel>("VideoInfo");
                long? _fileId = param.GetValue<long?>("Fid");

                // Memory is cleaned before any new source is chosen.
                MemoryReleaseService.CleanupBeforePlayback();

                if (QualityLst?.hlsGroupedFiles?.Count > 0)
                {
                    // HLS群组模式：从群组选择当前画质
                    if (QualityLst.hlsGroupedFiles != null && QualityLst.hlsGroupedFiles.Count > 0)
                    {
                        M3U8Item m3u8source = null;
                        
                        // 🔥 安全检查：videoinfo可能为null（换画质时）
                        if (VideoInfo != null && _fileId != null)
                        {
                            // videoinfo不为null，优先通过fid查找
                            foreach (var group in QualityLst.hlsGroupedFiles)
                            {
                                if (group.qualityList != null && _fileId != null && group.canonicalOrgFid == _fileId)
                                {
                                    m3u8source = group.qualityList.FirstOrDefault(x =>
                                        x.quality == VideoInfo.quality);
                                    if (m3u8source != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        
                        // 如果没找到，或videoinfo为null，尝试通过fid查找
                        if (m3u8source == null && _fileId != null)
                        {
                            foreach (var group in QualityLst.hlsGroupedFiles)
                            {
                                if (group.qualityList != null)
                                {
                                    m3u8source = group.qualityList.FirstOrDefault(x =>
                                        x.fid == _fileId);
                                    if (m3u8source != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        
                        // The entry's fid is passed to the shared selector. Its quality is used
                        // when not blank; otherwise the current VideoInfo's quality is used.
                        if (m3u8source != null)
                        {
                            // 统一复用 CastingAgent 正式选流链路，避免 Resource 遗留解析直接吃 quality_lst_hls。
                            VideoInfo = CastingAgent.SelectVideoInfo(
                                QualityLst,
                                null,
                                atFid: m3u8source.fid.ToString(),
                                quality: !string.IsNullOrWhiteSpace(m3u8source.quality) ? m3u8source.quality : VideoInfo?.quality,
                                defaultQuality: App.GlobalVariable.SettingConstant.DefaultQuality);
                        }
                        else
                        {
                            // No entry found and no VideoInfo: the failure is logged, the window
                            // gets a loading-failed signal, and playback stops here.
                            if (VideoInfo == null)
                            {
                                AppLogger.Error($"未找到对应的HLS分组 (Fid: {_fileId})", "PlayerView", null);
                                WindowPublish(new Dictionary<string, object>() { { "CtrLoading", "1" }, { "MediaFailRet", 1 } });
                                return;
                            }
                            // Only the first group is searched. Example: orgFile is "org" with fid
                            // 10, the list holds 1080 with fid 11 and 720 with fid 12. A VideoInfo
                            // of 720 picks fid 12. A VideoInfo of 480 with fid 99 matches no
                            // quality and is not in the group, so it takes fid 10.
                            var group = QualityLst.hlsGroupedFiles.First();
                            long chosenFid = VideoInfo.fid;
                            if (group.orgFile != null && string.Equals(group.orgFile.quality, VideoInfo.quality, StringComparison.Ordinal))
                                chosenFid = group.orgFile.fid;
                            else if (group.qualityList != null)
                            {
                                var m = group.qualityList.FirstOrDefault(x => x.quality == VideoInfo.quality);
                                if (m != null) chosenFid = m.fid;
                                else
                                {
                                    // When VideoInfo's own fid already belongs to the group, it is
                                    // kept even though its quality label matched nothing.
                                    bool fidInGroup = group.orgFile?.fid == VideoInfo.fid || group.qualityList.Any(x => x.fid == VideoInfo.fid);
                                    if (!fidInGroup)
                                        chosenFid = group.orgFile?.fid ?? group.qualityList.First().fid;
                                }
                            }
                            VideoInfo = CastingAgent.SelectVideoInfo(
                                QualityLst,
                                null,
                                atFid: chosenFid.ToString(),
                                quality: VideoInfo.quality,
                                defaultQuality: App.GlobalVariable.SettingConstant.DefaultQuality);
                        }
                        
                        // 将HLS转换为兼容格式
                        var convertedList = ConvertHLSToQualityList(QualityLst);
                        if (convertedList != null && convertedList.Count > 0)
                        {
                            QualityLst = new QualityLstModel
                            {
                                qualityitems = convertedList,
                                hlsGroupedFiles = QualityLst.hlsGroupedFiles,
                                subtitle = QualityLst.subtitle,
                                videoinfo = VideoInfo
                            };
                        }
                    }
                }

                if (VideoInfo != null)
                {
                    // A source with no "org" URL but an m3u8 URL longer than 10 characters is
                    // marked as the original, with quality "org".
                    if (VideoInfo.GetUrlByQuality("org") == null)
                    {
                        if (!string.IsNullOrWhiteSpace(VideoInfo.m3u8_url) && VideoInfo.m3u8_url.Length > 10)
                        {
                            VideoInfo.original = 1;
                            VideoInfo.quality = "org";
                        }
                    }

                    // 备注：此步骤非常重要，不应该读取换分单的字幕
                    QualityLst ??= new QualityLstModel();
                    // From here on QualityLst is non-null whenever VideoInfo is, and its videoinfo
                    // is the resolved one.
                    QualityLst.videoinfo = VideoInfo;
                }
                
                bool isSameVideoDifferentQuality = sameQualityRefresh;
                bool isHotSwapRefreshAudio = isSameVideoDifferentQuality || hotSwapMpvVideo;
                
                var __orginfo = QualityLst?.videoinfo;
                if (__orginfo != null)
                {
                    // The dateline is resolved in this order: videoinfo's own value; VideoInfo's
                    // value for an original file during a same-quality refresh; the VideoInfo
                    // filename, then the videoinfo filename, when the value is 0; and finally the
                    // grouped original dateline.
                    long recencyDateline = __orginfo.dateline;
                    if (__orginfo.original == 1 && isSameVideoDifferentQuality)
                    {
                        recencyDateline = VideoInfo?.dateline ?? recencyDateline;
                    }
                    if (recencyDateline == 0)
                    {
                        recencyDateline = TryParseDatelineFromQualityFilename(VideoInfo?.filename)
                            ?? TryParseDatelineFromQualityFilename(__orginfo.filename)
                            ?? 0L;
                    }
                    // This await runs for every message that reaches this point, even when the
                    // dateline is already known; its result is used only when the dateline is
                    // still 0.
                    long? placeholderOrgDl = await QualityLstBuilder.ResolveHlsGroupedOrgDatelineAsync(
                        ConfigManager.Default, MTDetail, Episode, QualityLst?.hlsGroupedFiles);
                    if (recencyDateline == 0 && placeholderOrgDl.HasValue)
                        recencyDateline = placeholderOrgDl.Value;
                    // The value is written back to both models only when it is positive and
                    // differs, so a known dateline is never replaced by 0.
                    if (recencyDateline > 0
                        && __orginfo.dateline != recencyDateline)
                    {
                        __orginfo.dateline = recencyDateline;
                        if (VideoInfo != null)
                            VideoInfo.dateline = recencyDateline;
                    }
                    QualityLst.videoinfo = __orginfo;
                }

                var __orgvideomodel = VideoInfo ?? QualityLst?.videoinfo;
                // A same-quality refresh makes the resolved VideoInfo the list's videoinfo,
                // overriding the value set just above.
                if (isSameVideoDifferentQuality && QualityLst != null && __orgvideomodel != null)
                {
                    QualityLst.videoinfo = __orgvideomodel;
                }

                // 🔥 MPV/非MPV都需要解析HLS音轨信息，将埋在quality_lst_hls中的音轨提取到QualityLst.audiolist
                if (QualityLst?.hlsGroupedFiles?.Count > 0)
                {
                    // Every original and tier entry with a non-blank audiolist_md5 is collected.
                    // The existing audiolist is replaced only when at least one is found.
                    var m3u8AudioListForAll = new List<M3U8Item>();
                    
                    // 提取HLS群组中的所有音轨信息
                    foreach (var group in QualityLst.hlsGroupedFiles)
                    {
                        if (group.orgFile != null && !string.IsNullOrWhiteSpace(group.orgFile.audiolist_md5))
                        {
                            m3u8AudioListForAll.Add(group.orgFile);
                        }
                        if (group.qualityList != null)
                        {
                            foreach (var qualityItem in group.qualityList)
                            {
                                if (!string.IsNullOrWhiteSpace(qualityItem.audiolist_md5))
                                {
                                    m3u8AudioListForAll.Add(qualityItem);
                                }
                            }
                        }
                    }
                    
                    if (m3u8AudioListForAll.Count > 0)
                    {
                        QualityLst.audiolist = m3u8AudioListForAll;
                    }
                }

                // 根据切换来源添加提示信息
                if (hotSwapMpvVideo)
                {
                    // Note text depends on how the request arrived: MPV hot reload, then
                    // same-quality refresh, otherwise an empty string. The text is set directly,
                    // with no hide timer.
                    QualitySwitchNote = "已切换画质版本（MPV 热重载视频）";
                    AppLogger.Info($"[画质切换] 已切换画质版本（MPV 热重载视频）", "PlayerView", null);
                }
                else if (isSameVideoDifferentQuality)
                {
                    QualitySwitchNote = "已切换画质版本（.org原始文件）";
                    AppLogger.Info($"[画质切换] 已切换画质版本（.org原始文件）- 本集ID: {MTDetail?.id}, 当前画质: {VideoInfo?.quality ?? "未知"}, FID: {VideoInfo?.fid ?? 0}", "PlayerView", null);
                }
                else
                {
                    // 自然选片（例如默认选择到 .org 或 .4k）时，不再误提示为切换画质
                    QualitySwitchNote = string.Empty;
                    AppLogger.Info($"[画质播放] 已播放当前画质版本（HLS转换）", "PlayerView", null);
                }

                // Only engines other than Flyleaf and Mpv are checked. When the display's
                // DataContext holds the same process as the registered kernel process, the window
                // is closed and the request is dropped.
                if (Engine != PlayerEngine.Flyleaf && Engine != PlayerEngine.Mpv && EventSub.VideoKernelCom != null)
                {
                    Process crashedProcess = (Process)EventSub.VideoKernelComDisplay.DataContext;
                    if (crashedProcess == EventSub.VideoKernelCom)
                    {
                        AppLogger.Error($"检测到进程崩溃，退出当前窗口！", "PlayerView", null);
                        WindowPublish(new Dictionary<string, object>() { { "CtrClose", "1" } });
                        return; // 处理完退出事件
                    }
                }

                // 🔥 画质切换优化：设置标记，在数据准备完成后一次性触发播放
                // PlayerView 会在 HandleQualityChanged 时读取这些标记数据，延后激活界面
                if (isSameVideoDifferentQuality)
                {
                    // These flags are published before the main window message so that the view
                    // already has them when it handles the quality change.
                    WindowViewModelPublish(new Dictionary<string, object>()
                    {
                        { "IsSameVideoDifferentQuality", true }
                    });
                    
                    if (hotSwapMpvVideo)
                    {
                        WindowViewModelPublish(new Dictionary<string, object>()
                        {
                            { "IsMpvQualityHotSwapInProgress", true }
                        });
                    }
                }
                
                // HLS分组信息应该在QualityLstModel中传递，不在qualityitems列表里
                // （hlsGroupedFiles和qualityitems会在后续处理中使用）
                
                WindowPublish(new Dictionary<string, object>()
                {
                    { "CtrPlayerView", "1" },
                    { "MediaPlay", QualityLst?.qualityitems },
                    { "HlsGroupedFiles", QualityLst?.hlsGroupedFiles },
                    { "MTDetail", MTDetail },
                    { "Episode", Episode },
                    { "QualityLst", QualityLst },
                    { "Fid", _fileId },
                    { "SameQualityRefresh", sameQualityRefresh },
                    { "HotSwapMpvVideo", hotSwapMpvVideo },
                    { "DownloadUrl", (string)param.GetValue<string>("EpisodeDownUrl") },
                    { "TrackId", param.GetValue<int?>("TrackId") },
                    { "PrefersOrgFile", prefersOrgFile }
                });
            }
            else if (lstDic.TryGetValue("QualityLst", out object qualityLstObj))
            {
                // The payload must be a QualityLstModel; the cast fails for any other type.
                UpdatePlayDataByQualityLst((QualityLstModel)qualityLstObj);
            }
            else if (lstDic.TryGetValue("SpeedRate", out object speedRate))
            {
                // The normal speed and the backup speed get the same converted value.
                MediaPlayerSwitch.SpeedValue = MediaPlayerSwitch.BackSpeedValue = MediaPlayerService.BoxSpeed(speedRate);
            }
            else if (lstDic.TryGetValue("AccessHtml", out object htmlFile))
            {
                // The same value is used for both the file name and the text written. A .htm copy
                // is made when none exists yet. Any I/O error is logged and not rethrown.
                try
                {
                    // 检查目录是否存在，如果不存在则创建
                    string path = PathPlus.AppendPath("DalroTia/data/search_local/WatchPage/");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    await File.WriteAllTextAsync(PathPlus.AppendPath("DalroTia/data/search_local/WatchPage/", htmlFile.ToString()), htmlFile.ToString());
                    if (!File.Exists(Path.Combine(PathPlus.AppendPath("DalroTia/data/search_local/WatchPage/", htmlFile.ToString().Replace(".html", ".htm")))))
                    {
                        string newSampleTxt = Path.Combine(PathPlus.AppendPath("DalroTia/data/search_local/WatchPage/", htmlFile.ToString()));
                        File.Copy(newSampleTxt, Path.Combine(PathPlus.AppendPath("DalroTia/data/search_local/WatchPage/", htmlFile.ToString().Replace(".html", ".htm"))), true);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error(ex.Message, "ConfigHelper", ex);
                }
            }
            else if (lstDic.TryGetValue("AccessHtmlState", out object htmlState))
            {
                // Shows the import failure text in an info dialog on the player window; the
                // callback does nothing.
                var param = new DialogParameters();
                param.Add("TitleStr", "HTML Data Import Failed");
                param.Add("Msg", (string)htmlState);
                param.Add("IsPlayerWindow", true);
                _dialog.ShowDialog(PrismManager.AppInfo, param, callback:arg=> { });
            }
            else if (lstDic.TryGetValue("CtrDefaultSelect", out object gain))
            {
                PublishEpisodeListIfTv();
            }
            else if (lstDic.TryGetValue("CaptionFile", out object caption))
            {
                // A missing file is ignored. The current subtitle delay is published with both
                // operations before it is reset to 0 at the end.
                if (File.Exists(caption.ToString()))
                {
                    WindowViewModelPublish(new Dictionary<string, object>() { { "Operation", "SpeedSub" }, { "SubtitleRate", MediaPlayerSwitch.SubtitleDelaySecond } });

                    WindowViewModelPublish(new Dictionary<string, object>() { { "Operation", "EndSub" }, { "SubtitleRate", MediaPlayerSwitch.SubtitleDelaySecond } });

                    switch (Engine)
                    {
                        case PlayerEngine.VLC:
                            if (File.Exists((string)caption))
                            {
                                // VLC attaches the file as a subtitle slave and selects it at
                                // once. Flyleaf and Mpv both use the helper; other engines attach
                                // nothing.
                                MediaPlayerSwitch.Media.AddSlave(MediaSlaveType.Subtitle, new Uri(@$"{(string)caption}"), true);
                            }
                            break;
                        case PlayerEngine.Flyleaf:
                            MediaPlayerSwitch.PlayerHelper?.OpenExternalSubtitles((string)caption);
                            break;
                        case PlayerEngine.Mpv:
                            MediaPlayerSwitch.PlayerHelper?.OpenExternalSubtitles((string)caption);
                            break;
                        default:
                            break;
                    }

                    // The attached path is stored on the episode. Episode must be set here.
                    Episode.subtitle_path_local = (string)caption;
                    MediaPlayerSwitch.SubtitleDelaySecond = 0;
                }
            }
            return;
        }

        if (message.TryGetValue(PrismManager.PlayerViewModel, out Dictionary<string, object> lstDic_o))
        {
            // This block and the two below are separate ifs, so one message can carry several of
            // these keys.
            if (lstDic_o.TryGetValue("VideoOperation", out object ato_back))
            {
                switch ((string)ato_back)
                {
                    case "EndSub":
                        // A checked subtitle with a remote path publishes the downloaded file path
                        // from SubFile. Otherwise an existing local file is published. With no
                        // checked subtitle, nothing is sent.
                        var subtitle = Episode.subtitle.Find(x=>x.isChecked);
                        if (subtitle?.path.IsNullOrEmptyOrWhiteSpace() == false)
                        {
                            WindowPublish(new Dictionary<string, object>() { { "CaptionFile", DownloadManager.SubFile(subtitle) } });
                        }
                        else if (File.Exists(subtitle?.path_local))
                        {
                            WindowPublish(new Dictionary<string, object>() { { "CaptionFile", subtitle.path_local } });
                        }
                        break;
                    default:
                        break;
                }
            }
            if (lstDic_o.TryGetValue("TimeChanged", out object timeChanged))
            {
                // Shows the remaining time: for a length of 60:00 and a position of 10:00, it
                // formats 50:00.
                MediaPlayerSwitch.TimeStr = MyTimeSpanExtension.FormatTime(MediaPlayerSwitch.MediaLength - (TimeSpan)timeChanged);
                double timeSeconds = ((TimeSpan)timeChanged).TotalSeconds;
                WindowPublish(new Dictionary<string, object>() { { "TimeChanged", timeSeconds } });
                SubtitleProgress.StoreTimeline(MediaPlayerSwitch.MediaPosition);
                CheckSkipEndingTip(timeSeconds);
                TryAutoHideOpeningTip();
            }
            if (lstDic_o.TryGetValue("IndexChanged", out object indexChanged))
            {
                // A new episode clears any tip before the next-play prompt opens.
                MediaPlayerSwitch.HasTip = TipType.None;
                WindowPublish(new Dictionary<string, object>() { { "IndexChanged", indexChanged } });

                try
                {
                    var param = new DialogParameters();
                    param.Add("MTDetail", MTDetail);
                    param.Add("Episode", (EpisodeItem)indexChanged);
                    param.Add("EpisodeNext", Episode);
                    param.Add("MediaDic", MediaPlayerSwitch.Media);
                    // OK applies the chosen detail, episode, quality and audio to the window and
                    // syncs the record directory when one was given. Either answer sets the state
                    // back to Loaded.
                    _dialog.ShowDialog(PrismManager.NextPlayMsgAlertView, param, callback: (arg) =>
                    {
                        if (arg.Result == ButtonResult.OK)
                        {
                            if (arg.Parameters.GetValue<string>("resource_record_dir") is string dir && !string.IsNullOrWhiteSpace(dir))
                            {
                                DirSwitchWithJs.SyncMdcToCurrentPlayback(
                                    dir,
                                    arg.Parameters.GetValue<MTDetailModel>("MTDetail"),
                                    arg.Parameters.GetValue<EpisodeItem>("Episode"));
                            }
                            WindowPublish(new Dictionary<string, object>() {
                                { "MTDetail", arg.Parameters.GetValue<MTDetailModel>("MTDetail") },
                                { "Episode", arg.Parameters.GetValue<EpisodeItem>("Episode") },
                                { "CtrMTDetail", "1" },
                                { "CtrEpisode", "1" },
                                { "CtrQualityLst", "1" },
                                { "QualityLst",arg.Parameters.GetValue<QualityLstModel>("QualityLst") },
                                { "CtrAudio", "1" },
                                { "AudioAdd", arg.Parameters.GetValue<AudioInfoModel>("AudioAdd") },
                                { "CtrEpisodeSubscribe","1" },
                                { "CtrCastingSDK","1" }
                            });
                            PublishEpisodeListIfTv(); WindowViewModelPublish(new Dictionary<string, object>() { { "StateSwitch", FullState.Loaded} });
                        }
                        else
                        {
                            WindowViewModelPublish(new Dictionary<string, object>() { { "StateSwitch", FullState.Loaded } });
                        }
                    });
                }
                catch (Exception ex)
                {
                }
            }
            return;
        }

        // Accepts a null, a bare aspect ratio, or a dictionary whose "VideoWidthHeightRatio" and
        // "AudioLst" keys are both optional. A value of any other type is ignored.
        if (message.TryGetValue("TracksLoadedKernel", out var rawVid))
        {
            if (rawVid is null)
            {
                HandleTracksLoaded(null, null);
                return;
            }

            if (rawVid is double dbl)
            {
                HandleTracksLoaded(dbl, null);
                return;
            }

            if (rawVid is Dictionary<string, object> vidPayload)
            {
                double? ratio = null;
                List<AudioInfoModel> builtinList = null;
                if (vidPayload.TryGetValue("VideoWidthHeightRatio", out var v))
                    ratio = v is null ? null : (double)v;
                if (vidPayload.TryGetValue("AudioLst", out var a))
                    builtinList = a as List<AudioInfoModel>;
                HandleTracksLoaded(ratio, builtinList);
            }
            return;
        }
    }

        // FinishQualityHotSwap as it stood in PlayerViewModel.QualityHotSwap.cs. The built copy there keeps the
        // parts this version calls; the audio re-apply without a track, the history log, the
        // quality log and the browser fallback (ApplyHlsAudioSelection(null), DbHistoryHelper,
        // WriteQualityLog, QualityHotSwapStrategy, SeekBackwardForHotSwap) are this other version's.
        private void FinishQualityHotSwap(bool success, int token, string reason, Dictionary<string, object> audioState = null)
        {
            // Everything is done inside Apply, so all state changes happen on the UI thread or,
            // when no dispatcher exists, inline.
            void Apply()
            {
                // Unlike HandleHotSwapQualityResult, a token of 0 is not exempt: any mismatch
                // drops the result.
                if (token != _hotSwapToken)
                {
                    return;
                }

                if (success)
                {
                    string selectedContent;
                    // With a target, it becomes the selected quality and VideoInfo, and its title
                    // is used. Without one, the title of the selected quality item is used, or a
                    // fixed text when that is blank.
                    if (_hotSwapTarget != null)
                    {
                        SelectedQuality = _hotSwapTarget;
                        selectedContent = _hotSwapTarget.title;
                        VideoInfo = _hotSwapTarget;
                    }
                    else
                    {
                        selectedContent = QualityItems?.FirstOrDefault(x => x.IsSelected)?.title;
                        if (string.IsNullOrWhiteSpace(selectedContent))
                        {
                            selectedContent = "已切换";
                        }
                    }

                    // 1. 提前恢复播放状态
                    if (audioState != null && audioState.TryGetValue("WasPlaying", out var pRaw) && pRaw is bool wasPlaying)
                    {
                        // Play state is restored only when "WasPlaying" is boxed as bool.
                        MediaPlayerSwitch.IsPlaying = wasPlaying;
                    }

                    // 2. 动态恢复音轨或多码率外挂字幕/音频 (HLS)
                    ApplyHlsAudioSelection(null);

                    // Both fields are cleared on success, before the history and quality logs are
                    // written.
                    _hotSwapPrevious = null;
                    _hotSwapTarget = null;

                    // 4. 播放器实例切换完毕后立即写入元数据与进度
                    DbHistoryHelper.UpddateRecordLog(Episode);
                    WriteQualityLog(_hotSwapTarget, true);

                    ShowQualitySwitchNote(QualityHotSwapHelper.FormatSwitchedNote(selectedContent), double.NaN);
                    return;
                }

                // Failure: buffering stops, and the earlier play state is restored, with an
                // explicit play request when it was playing.
                MediaPlayerSwitch.IsBuffering = false;

                if (audioState != null && audioState.TryGetValue("WasPlaying", out var pRawFail) && pRawFail is bool wasPlayingFail)
                {
                    MediaPlayerSwitch.IsPlaying = wasPlayingFail;
                    if (wasPlayingFail)
                    {
                        WindowViewModelPublish(new Dictionary<string, object> { { "MediaPlayer", "Play" } });
                    }
                }

                // The previous quality is restored only when the reason does not route to the
                // browser fallback.
                if (_hotSwapPrevious != null && !QualityHotSwapStrategy.ShouldFallbackToBrowser(reason))
                {
                    SelectedQuality = _hotSwapPrevious;
                    VideoInfo = _hotSwapPrevious;
                }

                _hotSwapPrevious = null;
                ShowQualitySwitchNote(QualityHotSwapHelper.FormatFailedNote(reason), 4);
                WriteQualityLog(SelectedQuality, false);

                // Browser fallback: seek back 4 seconds, wait 2500 ms for one timeout reason and
                // 500 ms otherwise, then pause and publish a close plus the fallback payload with
                // the selected or target m3u8 URL.
                if (QualityHotSwapStrategy.ShouldFallbackToBrowser(reason))
                {
                    SeekBackwardForHotSwap(4);

                    // Netflix 加载需要时间 (2.5秒)，原生需要 500 毫秒
                    var delayMs = reason == "NetflixTimeout" ? 2500 : 500;
                    // The delay and the publish run on a pool thread, not on the UI thread.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(delayMs);
                        MediaPlayerSwitch.IsBuffering = false;
                        MediaPlayerSwitch.Paused();

                        WindowPublish(new Dictionary<string, object>
                        {
                            { "Close", null },
                            { "FallbackBrowser", new Dictionary<string, object>
                                {
                                    { "torrent_url", SelectedQuality?.m3u8_url ?? _hotSwapTarget?.m3u8_url },
                                    { "bt_m3u8_url", SelectedQuality?.m3u8_url ?? _hotSwapTarget?.m3u8_url },
                                    { "video_model", SelectedQuality },
                                    { "seekBackwardSeconds", _hotSwapHasSeekBackward ? 4d : 0d },
                                    { "MT_detail", mTDetail }
                                }
                            }
                        });
                    });
                }
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Apply();
                return;
            }

            // Already on the UI thread, Apply runs at once; otherwise Invoke blocks until it has
            // finished.
            if (dispatcher.CheckAccess())
            {
                Apply();
            }
            else
            {
                dispatcher.Invoke(Apply);
            }
        }
}
}
