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
using LibVLCSharp.Shared;
using DalroTia.FlyleafHost;
using DalroTia.Resources;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.ConvertControl.ViewModels;
using DalroTia.Resources.UserControls.CrashControl;
using DalroTia.Resources.UserControls.Download;
using DalroTia.Resources.UserControls.Download.ViewModels;
using DalroTia.Resources.UserControls.OTAControl;
using DalroTia.Resources.UserControls.UploadControl.ViewModels;
using DalroTia.Resources.UserControls.VLCPlayer.ViewModels;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
        private void Handle(MessageSentEvent message)
        {
            var values = message.Values;

            if (values.Key == PrismManager.PlayerView)
            {
                var streams = values.Get<ObservableCollection<AudioStream>>("StreamsData");
                // With no streams in the message, no request is made and no audio list is
                // published.
                if (streams?.Count > 0)
                {
                    IFHandle.PostAsync("player/audioList", new()
                    {
                        {
                            "url",
                            VideoInfo.VideoUrl
                        }
                    }).ContinueWith((t) =>
                    {
                        var audioResult = streams.Cast<AudioStream>().Select((media) => MediaToAudioModel(media)).ToList();
                        var list = IFHandle.Analyze<List<AudioInfoModel>>(t.Result, out var _, "audio_list");
                        var result = new List<AudioInfoModel>();
                        if (audioResult?.Count > 0)
                        {
                            // Every stream track is stamped with the video's dateline, or 0 when
                            // VideoInfo is null.
                            audioResult.ForEach(x=>x.add_time=VideoInfo?.dateline??0);
                            // Duplicates are removed before M3U8 matching so each remaining track
                            // is enriched only once.
                            var deduplicatedAudio = DeduplicateAudioTracks(audioResult);
                            if (VideoInfo?.isHLS == true)
                            {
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
                        // Server audio entries are merged only for non-HLS videos; for HLS the
                        // list comes from the stream alone, enriched from the M3U8 data.
                        if (VideoInfo?.isHLS != true && list?.Count > 0)
                        {
                            foreach (var item in list)
                            {
                                // 对于服务器返回的数据，如果frequency是"48000 Hz"格式，需要转换为"48"格式
                                if (item.frequency?.Contains(" Hz") == true)
                                {
                                    // Converts a value such as "48000 Hz" to "48" (48000 / 1000).
                                    // Values that fail to parse, or that give 0 or less after
                                    // division, keep their original text.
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

                        // The first entry is always marked selected; for HLS, the default track
                        // picked below may also be marked, so two entries can carry IsSelected.
                        var model = audioModel.audio_list.FirstOrDefault();
                        if (model != null) model.IsSelected = true;

                        if (IsFlyleaf)
                        {
                            // 如果是HLS视频且尚未初始化音频，则在加载音频信息时激活默认“最佳”音频
                            if (VideoInfo?.isHLS == true && !_initialHlsAudioActivated)
                            {
                                var defaultTrack = PickDefaultHlsAudioTrack(audioModel.audio_list);
                                if (defaultTrack != null)
                                {
                                    defaultTrack.IsSelected = true;
                                    // Invoke is synchronous, so the selection is applied on the UI
                                    // thread before the audio list is published.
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
                // Messages for this key stop here once handled.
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
                        // The HLS levels are turned into list items only when the server gave no
                        // regular list, so an existing regular list is never replaced.
                        qualityLst.list = ConvertHLSToQualityList(qualityLst);
                    }
                }
                else
                {
                    // When the response cannot be parsed, the list falls back to the download
                    // item's own QualityItem; that item may be null, which gives a one-entry list
                    // holding null.
                    qualityLst = new QualityLstModel
                    {
                        list = new List<QualityItemModel> { downloadItem.QualityItem }
                    };
                }

                // 先校验/更新当前画质列表的下载状态，并尽量与下载任务的QualityItem直接对齐。
                // 这里不要预先回退到 list.First()，否则会把第一个普通视频项误判为当前项。
                MatchDownloadedItemsWithQualityList(qualityLst, MTDetail, Episode);

                // Stays null when nothing matches, and is published that way; no fallback to the
                // first item is made.
                QualityItemModel matchingItem = null;
                // Matching is skipped for an empty list or a download item without a QualityItem.
                if (qualityLst.list != null && qualityLst.list.Count > 0 && downloadItem.QualityItem != null)
                {
                    matchingItem = DownloadQualityMatcher
                        .FindMatchingListItem(qualityLst.list, downloadItem.QualityItem);

                    if (matchingItem != null)
                    {
                        DownloadQualityMatcher.ApplySelection(qualityLst.list, matchingItem);
                    }
                }

                // The match runs again on the UI thread and overrides the earlier result only when
                // it finds an item, so a failed second match keeps the first one.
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
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // A token of 0 is always accepted; any other token must equal the current hot-swap
            // token, so results from an older switch that finish late are dropped without touching
            // the state of a newer one.
            if (token != 0 && token != _hotSwapToken)
            {
                return;
            }

            // Both fields are read and cleared before branching, so each hot-swap result is
            // consumed once whether it succeeds or fails.
            var previousVideoInfo = _hotSwapPrevious;
            // When no target was stored, the current VideoInfo is treated as the target for the
            // subtitle and HLS checks below.
            var targetVideoInfo = _hotSwapTarget ?? VideoInfo;
            _hotSwapTarget = null;
            _hotSwapPrevious = null;

            if (success)
            {
                // 1. 恢复UI状态
                MediaPlayerSwitch.IsBuffering = false;
                MediaPlayerSwitch.IsFocusMode = false;

                // 2. 非 Mpv 引擎恢复播放
                if (Engine != PlayerEngine.Mpv)
                {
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
                // Set after the subtitle component is told focus mode has ended, and before any
                // subtitle reload is published.
                _hotSwapRefreshAudio = true;

                // Only a switch from a non-HLS source to an HLS source resets the audio flags; HLS
                // to HLS or HLS to non-HLS keeps them.
                if (targetVideoInfo != null && previousVideoInfo != null &&
                    targetVideoInfo.isHLS && !previousVideoInfo.isHLS)
                {
                    // 切到 HLS 时复位初始音频激活标记，确保音频列表重新加载
                    _initialHlsAudioActivated = false;
                    MediaPlayerSwitch.IsAudioLoaded = false;
                }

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

                ShowQualitySwitchNote(QualityHotSwapHelper.FormatSuccessNote(), 1.5);
                return;
            }

            // 如果有旧视频信息，回退到旧视频
            if (previousVideoInfo != null)
            {
                // Rolling back restores the previous VideoInfo before the quality list is told
                // which item to reselect, so the list and the player agree.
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

            // The failure note stays up for 4 seconds against 1.5 for success, giving the reason
            // time to be read.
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
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // 进入新的提示周期时都递增 token；自动隐藏回调会校验该值，旧定时器不会清掉新提示。
            var noteToken = ++_qualitySwitchNoteToken;
            QualitySwitchNote = text;
            // A value of 0 or less leaves the note showing until the next call replaces it.
            if (hideAfterSeconds <= 0) return;

            // The delay runs off the UI thread and only the final clear is marshalled back, so the
            // dispatcher is not blocked while waiting.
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
}
}
