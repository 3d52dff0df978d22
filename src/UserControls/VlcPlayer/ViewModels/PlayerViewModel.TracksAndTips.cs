/*
 * Handles the player's audio track list, stored video quality, HLS quality groups, episode
 * switching and on-screen tips. HandleTracksLoaded runs when an engine reports tracks. It sets up
 * the window ratio and volume the first time, takes a new generation number and starts
 * PublishAudioTracksAsync. That method merges the built-in tracks with tracks fetched over HTTP
 * (non-HLS) or with m3u8 metadata (HLS), marks one track as selected and publishes the list to the
 * player view. Comparing generation numbers drops results from an earlier load. Tip state changes
 * rebuild the tip text, opening tips hide themselves after a timeout and send a vote, and the
 * ending tip is held on during the last EpisodeTitle.end seconds.
 */
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

/// <summary>
/// 播放器主ViewModel
/// 视频显示：使用 LibVLCSharp；播放-暂停-停止-定位-静音-音量-视频结束-加载视频（加载字幕、音频）
/// </summary>
internal partial class PlayerViewModel : BindableBase
{
    /// <summary>
    /// The setter raises the change for HasQualitySwitchNote only when SetProperty reports a real
    /// change, so bindings to the derived flag refresh together with the note.
    /// </summary>
    public string QualitySwitchNote
    {
        get => _qualitySwitchNote;
        set
        {
            if (SetProperty(ref _qualitySwitchNote, value))
            {
                RaisePropertyChanged(nameof(HasQualitySwitchNote));
            }
        }
    }

    /// <summary>
    /// Read from the backing field, so it is notified only through the QualitySwitchNote setter and
    /// never on its own.
    /// </summary>
    public bool HasQualitySwitchNote => !string.IsNullOrWhiteSpace(_qualitySwitchNote);

    /// <summary>
    /// 状态切换命令
    /// </summary>
    public DelegateCommand<object> StateSwitchCommand { get; set; }
    /// <summary>
    /// 窗口鼠标事件轮询
    /// </summary>
    public DelegateCommand<object> WindowMouseEventCommand { get; set; }
    public DelegateCommand<object> MediaPlayerOperationCommand { get; set; }
    /// <summary>
    /// 上下文菜单项命令
    /// </summary>
    public DelegateCommand<object> ContextMenuItemCommand { get; set; }
    /// <summary>
    /// Opening/Ending提示操作命令
    /// </summary>
    public DelegateCommand<object> TipOperationCommand { get; set; }
    /// <summary>
    /// 剧集列表操作命令
    /// </summary>
    public DelegateCommand<object> EpisodeOperationCommand { get; set; }
    /// <summary>
    /// 打开剧集列表弹窗
    /// </summary>
    public DelegateCommand OpenEpisodePopupCommand { get; set; }

    /// <summary>
    /// Routes an episode change through the loading dialog. Playback is rebuilt only after the
    /// dialog closes with Yes, using the values the dialog hands back.
    /// </summary>
    void SwitchToEpisodeViaLoading(EpisodeItem episode, string downloadurl = null)
    {
        // With no episode or no current detail, no dialog is shown and the current playback is
        // left as it is.
        if (episode == null || MTDetail == null)
        {
            return;
        }

        // Any quality hot swap in progress is cancelled first, so it cannot complete against the
        // episode being left.
        AbortQualityHotSwap();

        var dp = new DialogParameters
        {
            { "downloadurl", downloadurl },
            { "MTDetail", MTDetail },
            { "Episode", episode }
        };

        // The callback runs when the dialog closes. Any result other than Yes, or parameters of
        // another type, leaves the current playback untouched.
        _dialog.ShowDialog(PrismManager.LoadingView, dp, arg =>
        {
            if (arg.Result != ButtonResult.Yes)
            {
                return;
            }
            if (arg.Parameters is not DialogParameters dp)
            {
                return;
            }

            // These values come from the dialog's returned parameters. QualityLst is not in the
            // parameters passed in, so it exists only if the dialog added it.
            var mtDetail = dp.GetValue<MTDetailModel>("MTDetail");
            var nextEp = dp.GetValue<EpisodeItem>("Episode");
            var qualityLst = dp.GetValue<QualityLstModel>("QualityLst");
            // The handler is unsubscribed before publishing, so the Unloaded and MediaPlay
            // messages that follow cannot reach this instance's OnMessageReceived.
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object> { { "Unloaded", null } }));
            WindowPublish(new Dictionary<string, object> { { "CtrPlayerView", null } });
            // The new playback starts from this MediaPlay message, which carries the detail,
            // episode and quality list the dialog returned.
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "MediaPlay", null },
                    { "MTDetail", mtDetail },
                    { "Episode", nextEp },
                    { "QualityLst", qualityLst }
                }));
        });
    }

    /// <summary>
    /// 该方法用于强制刷新剧集列表。
    /// 让当前播放的剧集列表显示。
    /// </summary>
    void PublishEpisodeListIfTv()
    {
        // Only box_type 2 publishes the list. A null MTDetail also returns here, because null is
        // not equal to 2.
        if (MTDetail?.box_type != 2)
        {
            return;
        }
        // The publish is queued on the UI dispatcher, so MTDetail and Episode are read when the
        // delegate runs, not when it is queued.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerView,
                    new Dictionary<string, object>
                    {
                        { "CtrVideoEpisode", null },
                        { "MTDetail", MTDetail },
                        { "Episode", Episode }
                    }));
        });
    }

    /// <summary>
    /// 处理轨道加载后的画面比例、音量和音轨
    /// </summary>
    void HandleTracksLoaded(double? videoRatio, List<AudioInfoModel> builtinTracks)
    {
        // 首次轨道渲染（MediaPlayerSwitch 在视频开始后创建并触发此逻辑）
        if (!MediaPlayerSwitch.IsStart)
        {
            // IsStart is set before the rest of the block, so only the first call after start
            // applies the window ratio and the volume.
            MediaPlayerSwitch.IsStart = true;

            // 设置画面比例（Optimization 开启且有比例时发给窗口自动调整窗口大小）
            if (App.GlobalVariable.SettingConstant.IsOptimum && videoRatio is { } r && r > 0)
            {
                // The ratio is sent only when the setting is on and the ratio is positive. A null
                // or zero ratio leaves the window size alone.
                WindowPublish(new Dictionary<string, object> { { "WidthHeightRatio", r } });
            }

            // 读取上次保存的音量，加载后首次音量统一设置到 MediaPlayerSwitch
            string volumeStr = App.Context.RecordGet("Volume");
            // The stored volume is parsed as an integer. For example, "70" sets and publishes 70.
            // A missing value or "abc" falls back to 50. The value is not clamped here.
            if (volumeStr != null && int.TryParse(volumeStr, out int savedVolume))
            {
                MediaPlayerSwitch.Volume = savedVolume;
                WindowViewModelPublish(new Dictionary<string, object> { { "MediaPlayer", "Volume" }, { "Volume", savedVolume } });
            }
            else
            {
                MediaPlayerSwitch.Volume = 50;
                WindowViewModelPublish(new Dictionary<string, object> { { "MediaPlayer", "Volume" }, { "Volume", 50 } });
            }

        }

        // After the first load, later calls return here unless a hot-swap refresh is pending. The
        // one exception is MPV with a non-empty built-in list, which goes on to publish again.
        if (MediaPlayerSwitch.IsAudioLoaded && !_hotSwapRefreshAudio)
        {
            // MPV：画质初始化与异步轨道回调常成对触发（Lib 内部 + PlayerEvents）。
            // 若仍用「已加载就跳过」，第二次往往因 IsStart 刷新而丢弃 builtinTracks，外挂音轨失效。
            if (Engine != PlayerEngine.Mpv || builtinTracks is null || builtinTracks.Count == 0)
            {
                return;
            }
        }
        else
        {
            // 初始化一次
            MediaPlayerSwitch.IsAudioLoaded = true;
            // A hot-swap refresh keeps the user's current audio delay, while a fresh load resets
            // it to 0. The flag is then cleared, so it covers a single call.
            if (!_hotSwapRefreshAudio)
            {
                MediaPlayerSwitch.AudioDelaySecond = 0;
            }

            _hotSwapRefreshAudio = false;
        }

        // IsAudioLoaded is already true at this point, so a later call with a detail set still
        // takes the early-return branch above.
        if (MTDetail is null)
        {
            AppLogger.Error($"HandleTracksLoaded: MTDetail为null，无法获取音频列表", "PlayerViewModel", null);
            return;
        }

        // 先取世代，保证异步完成前新的 HandleTracksLoaded 会自增，旧结果可跳过发布
        int audioLoadGen = Interlocked.Increment(ref _audioLoadGeneration);
        // A null track list becomes empty, so the HTTP tracks can still be published on their own.
        var handleLst = builtinTracks ?? new List<AudioInfoModel>();
        _ = PublishAudioTracksAsync(audioLoadGen, handleLst);
    }

    /// <summary>
    /// 合并 MediaPlayer 内置轨 + HTTP 音轨后一次性发布，避免单独发一次 <see cref="HandleTracksLoaded"/> 里嵌多个 async 与重复发布。
    /// </summary>
    private async Task PublishAudioTracksAsync(int loadGen, List<AudioInfoModel> lstSnapshot)
    {
        if (MTDetail is null)
        {
            return;
        }

        // HLS sources skip the HTTP audio request and use m3u8 metadata instead. A missing
        // VideoInfo counts as non-HLS.
        bool isHls = VideoInfo?.isHLS ?? false;

        List<AudioInfoModel> lstEx = null;
        if (!isHls)
        {
            try
            {
                // Because of ConfigureAwait(false), everything after this await, including the
                // final Publish, may run on a thread-pool thread.
                string http = await MbpInterface.MovieTV_audioAsync(MTDetail.box_type, MTDetail.id, VideoInfo?.fid ?? 0, Episode?.season ?? 0, Episode?.episode ?? 0).ConfigureAwait(false);
                // The first stale check comes straight after the network wait, before the response
                // is parsed.
                if (loadGen != _audioLoadGeneration)
                {
                    return;
                }
                // The track list is read from the response's "audio_list" member.
                lstEx = IFHandle.Analyze<List<AudioInfoModel>>(http, out var _, "audio_list");
            }
            catch (Exception ex)
            {
            }
        }

        // This check also covers the HLS path and a failed request, where lstEx stays null.
        if (loadGen != _audioLoadGeneration)
        {
            return;
        }

        var audioList = new List<AudioInfoModel>();

        if (lstSnapshot.Count > 0)
        {
            // Every built-in track is stamped with the video's dateline, or 0 without VideoInfo,
            // before duplicates are removed.
            lstSnapshot.ForEach(x => x.add_time = VideoInfo?.dateline ?? 0L);
            var processedBuiltinTracks = DeduplicateAudioTracks(lstSnapshot);

            // HLS：参考 Android 客户端逻辑，匹配 m3u8 音轨信息
            if (isHls)
            {
                // Each embedded, non-external track that matches an m3u8 entry is enriched from
                // it. The matched entries are collected so the MPV step can tell which m3u8 tracks
                // are already represented.
                var m3u8AudioList = GetM3U8AudioList();
                var matchedM3U8Tracks = new HashSet<M3U8Item>();

                if (m3u8AudioList.Count > 0)
                {
                    var embeddedTracks = processedBuiltinTracks.Where(x => !x.IsExternalTrack).ToList();
                    foreach (var mpvTrack in embeddedTracks)
                    {
                        var matchedM3U8 = MatchAudioWithM3U8Item(mpvTrack, m3u8AudioList);
                        if (matchedM3U8 != null)
                        {
                            EnhanceAudioInfoWithM3U8(mpvTrack, matchedM3U8);
                            matchedM3U8Tracks.Add(matchedM3U8);
                        }
                    }
                }

                // For MPV only, surround HLS options built from the m3u8 entries not yet matched
                // are added to the list. The engine-addressable built-in tracks are cached as
                // well.
                if (Engine == PlayerEngine.Mpv)
                {
                    AppendMpvSurroundHlsAudioOptions(
                        processedBuiltinTracks,
                        m3u8AudioList,
                        matchedM3U8Tracks);

                    // Only tracks whose download_url yields a stream track id are cached for later
                    // MPV selection.
                    _mpvBuiltinAudioTracks = processedBuiltinTracks.Where(x => !x.IsExternalTrack && TryGetStreamTrackId(x.download_url, out _)).ToList();
                }
            }

            // Built-in tracks go in before the HTTP tracks, so "first entry" selection below
            // prefers them.
            audioList.AddRange(processedBuiltinTracks);
        }

        if (!isHls && lstEx?.Count > 0)
        {
            foreach (var audioTack in lstEx)
            {
                // Hertz values are turned into kHz text. For example, "44100 Hz" becomes "44.1".
                // Values that are not numeric, or are zero, are left unchanged.
                if (audioTack.frequency?.Contains(" Hz") == true)
                {
                    if (double.TryParse(audioTack.frequency.Replace(" Hz", ""), out double frequency) && (frequency / 1000) > 0)
                    {
                        audioTack.frequency = $"{(frequency / 1000)}";
                    }
                }

                if (!string.IsNullOrWhiteSpace(audioTack.bitstream))
                {
                    // The bitstream is read as an integer Kbps value. For example, "1536" becomes
                    // "1.5MB/s" and "320" becomes "320.0KB/s". Non-integer text and 0 are left as
                    // they are.
                    if (int.TryParse(audioTack.bitstream, out int a) && a > 0)
                    {
                        // 音频码率单独换算，不与视频码率相乘（音频与视频速率无关）
                        // 将比特率转换为合适的单位
                        if (a >= 1024)
                        {
                            // 大于等于1024 Kbps，使用MB/s
                            double mbps = a / 1024.0;
                            audioTack.bitstream = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}MB/s", mbps);
                        }
                        else
                        {
                            // 小于1024 Kbps，使用KB/s
                            audioTack.bitstream = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}KB/s", a);
                        }
                    }
                }
            }
            audioList.AddRange(lstEx);
        }

        // This is the last stale check. Selection flags and the publish happen only for the newest
        // load.
        if (loadGen != _audioLoadGeneration)
        {
            return;
        }

        // The model wraps the same list, so the IsSelected changes made below appear in the
        // published object.
        var obj = new AudioLstModel { audio_list = audioList };
        if (isHls)
        {
            // For HLS, the matcher's pick becomes the only selected entry, compared by reference.
            var defaultHls = HlsAudioTrackMatcher.PickDefaultAudioTrack(audioList);
            if (defaultHls != null)
            {
                foreach (var t in audioList)
                {
                    t.IsSelected = ReferenceEquals(t, defaultHls);
                }
                // The engine is told to switch tracks only once while the flag stays unset. Later
                // publishes just update the flags. Engines other than MPV and Flyleaf still set
                // the flag without switching anything.
                if (!_initialHlsAudioActivated)
                {
                    if (Engine == PlayerEngine.Mpv)
                    {
                        ApplyMpvHlsAudioSelection(defaultHls);
                    }
                    else if (IsFlyleaf)
                    {
                        ApplyHlsAudioSelection(defaultHls);
                    }
                    _initialHlsAudioActivated = true;
                }
            }
        }
        else
        {
            // 统一音频选择逻辑：VLC/Flyleaf取第一条，Mpv有IsSelected优先用，没有则download_url为整数的第一个
            if (Engine == PlayerEngine.Mpv)
                {
                    // MVP：先查找IsSelected的，再找download_url为整数的，最后第一条
                    var selected = audioList.FirstOrDefault(x => x.IsSelected) ??
                                audioList.FirstOrDefault(x => x.download_url is int) ??
                                audioList.FirstOrDefault();
                    // MPV order of preference: an entry already marked selected, then the first
                    // whose download_url is a boxed int, then the first entry. The pick is then
                    // made the only selected one.
                    if (selected != null)
                    {
                        foreach (var t in audioList)
                        {
                            t.IsSelected = ReferenceEquals(t, selected);
                        }
                    }
                }
                else
                {
                    // VLC/Flyleaf：取第一条
                    var sel = audioList.FirstOrDefault();
                    // Other engines always select the first entry. An empty list selects nothing.
                    if (sel != null)
                    {
                        foreach (var t in audioList)
                        {
                            t.IsSelected = ReferenceEquals(t, sel);
                        }
                    }
                }
            }
        
            // The list is published on every path that reaches here, including an empty one.
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                {
                    { "CtrVideoAudio", obj }
                }));
    }

    /// <summary>
    /// 交互底栏中显示的视频缓冲状态
    /// </summary>
    private void MediaPlayerSwitch_IsBufferingChanged()
    {
        // The timer runs only while the engine is buffering, so its Elapsed handler can raise the
        // Hoppy tip during long buffering.
        BufferingTimer.Enabled = MediaPlayerSwitch.IsBuffering;

        // VLC等核心在统一的缓冲与非缓冲状态中情况下不会反复处于缓冲状态
        if (!MediaPlayerSwitch.IsBuffering)
        {
            // Leaving the buffering state clears a Hoppy tip right away, without waiting for the
            // timer.
            DismissHoppyTip();
        }
    }

    /// <summary>
    /// 因跳帧产生的提示在引擎已无缓冲时应被清除（与心跳 tick 解耦）
    /// </summary>
    private void DismissHoppyTip()
    {
        // Only a Hoppy tip is cleared. Opening, Ending and Recommended tips stay as they are.
        if (MediaPlayerSwitch.HasTip == TipType.Hoppy)
        {
            MediaPlayerSwitch.HasTip = TipType.None;
        }
    }

    /// <summary>
    /// Accepts a defined numeric value, such as "2", or an enum name in any letter case. Blank
    /// input returns false, with quality left as OneK.
    /// </summary>
    private static bool TryParseStoredVideoQuality(string? stored, out VideoQualityEnum quality)
    {
        quality = VideoQualityEnum.OneK;
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }
        // Trimming lets values such as " 2 " parse.
        stored = stored.Trim();
        if (int.TryParse(stored, out int n) && Enum.IsDefined(typeof(VideoQualityEnum), n))
        {
            quality = (VideoQualityEnum)n;
            return true;
        }
        return Enum.TryParse(stored, true, out quality);
    }

    /// <summary>
    /// 读取并校验 <c>Quality</c> 的本地保存；为 org 时须开启「记住原始画质选择」。
    /// 与 <c>ConfigHelper.LoadPlayingQualityStoredOrNull</c> 中 One / org 判定一致。
    /// </summary>
    private static bool TryGetStoredPlaybackVideoQuality(out VideoQualityEnum quality)
    {
        // Returns false unless remembering quality is enabled and the stored record parses.
        // Callers should use quality only when the result is true.
        quality = VideoQualityEnum.OneK;
        if (!App.GlobalVariable.SettingConstant.IsRememberQualitySelection)
        {
            return false;
        }
        if (!TryParseStoredVideoQuality(App.Context.RecordGet("Quality"), out quality))
        {
            return false;
        }
        // A stored ORG counts only when remembering org is also enabled.
        if (quality == VideoQualityEnum.ORG && !App.GlobalVariable.SettingConstant.IsRememberORG)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 将 org 条目（含 <c>quality="org"</c>）转为 <see cref="M3U8Item"/>，供 MPV 与 <see cref="QualityLstBuilder.BuildVideoInfoWithMultiSourceOrgFallbackFirst"/> 共用。
    /// 非空地址且长度大于 10 即可采用。
    /// </summary>
    private static M3U8Item? M3U8ItemFromOrgFile(QualityItemModel org)
    {
        // Rejects a null item, a blank URL or a URL of 10 characters or fewer. A blank quality
        // becomes "org", and missing text fields and size default to empty and 0.
        if (org is null || string.IsNullOrWhiteSpace(org.m3u8_url) || org.m3u8_url.Length <= 10)
        {
            return null;
        }
        return new M3U8Item
        {
            m3u8_url = org.m3u8_url,
            quality = string.IsNullOrWhiteSpace(org.quality) ? "org" : org.quality,
            vip_only = org.vip_only,
            fid = org.fid,
            fileName = org.filename ?? string.Empty,
            dateline = org.dateline,
            format = org.format ?? string.Empty,
            hdr = org.hdr,
            is_h265 = org.h265,
            file_size = org.size_bytes ?? 0L,
            bitrate = org.bitstream ?? string.Empty
        };
    }

    /// <summary>
    /// 同一梯队里 HLS 取合并响应顶层时间、orgFile、variant，取最大者，再次降序排列（不能只看 seed_results 里的 [0] 那一张，国/HD 可能是另一组块）。
    /// </summary>
    private static long GetHlsGroupRecencyDateline(HLSGroupedFile? group)
    {
        // A group's recency is the newest dateline among its orgFile and its variants with a valid
        // URL. For example, org 100, a valid variant at 150 and an invalid one at 300 give 150. A
        // null group gives 0.
        if (group == null)
        {
            return 0;
        }

        long r = 0;
        if (group.orgFile != null && group.orgFile.dateline > r)
        {
            r = group.orgFile.dateline;
        }

        if (group.qualityList != null)
        {
            foreach (var q in group.qualityList)
            {
                if (q.hasValidURL && q.dateline > r)
                {
                    r = q.dateline;
                }
            }
        }

        return r;
    }

    /// <summary>
    /// 必须在本方法内按时间重排；Lib/API 顺序常为基础 4K 再其它源，HD 会被甩到末尾，还无法被 全部 枚举起来。
    /// </summary>
    private static List<HLSGroupedFile> OrderHlsGroupsByNewestSourceFirst(IReadOnlyList<HLSGroupedFile> groups)
    {
        // Null or empty input gives a new empty list, and a single group is copied into a new
        // list. Otherwise groups are sorted newest first; OrderByDescending is stable, so equal
        // datelines keep their input order.
        return groups == null || groups.Count == 0
            ? new List<HLSGroupedFile>()
            : groups.Count == 1
                ? new List<HLSGroupedFile> { groups[0] }
                : groups.OrderByDescending(g => GetHlsGroupRecencyDateline(g)).ToList();
    }

    /// <summary>
    /// Flattens hlsGroupedFiles into one list, in group order: each group's orgFile first, then its
    /// variants with valid URLs. Returns an empty list when there are no groups.
    /// </summary>
    private List<QualityItemModel> ConvertHLSToQualityList(QualityLstModel qualityLst)
    {
        var qualityItems = new List<QualityItemModel>();

        // 优先处理HLS群组格式
        if (qualityLst.hlsGroupedFiles != null)
        {
            foreach (var hlsGroup in qualityLst.hlsGroupedFiles)
            {
                // HLS 群组的 orgFile 视为原始画质（original=1）
                // 这样后续的原始源排序和选择逻辑才能正常工作
                if (hlsGroup.orgFile != null && !string.IsNullOrWhiteSpace(hlsGroup.orgFile.path))
                {
                    // 确保HLSGroup的orgFile被标记为original（无论API返回什么值）
                    hlsGroup.orgFile.original = 1;

                    // 确保quality字段正确（如果API返回空字符串，设置为"org"）
                    if (string.IsNullOrWhiteSpace(hlsGroup.orgFile.quality))
                    {
                        hlsGroup.orgFile.quality = "org";
                    }

                    // The orgFile is added by reference, so the original and quality changes above
                    // are made on the group's own object.
                    qualityItems.Add(hlsGroup.orgFile);
                }

                // 添加HLS群组中的所有画质选项
                if (hlsGroup.qualityList != null)
                {
                    foreach (var hlsItem in hlsGroup.qualityList)
                    {
                        if (hlsItem.hasValidURL)
                        {
                            // Variants are copied into new models, and any non-zero org flag maps
                            // to original 1.
                            qualityItems.Add(new QualityItemModel
                            {
                                m3u8_url = hlsItem.m3u8_url,
                                quality = hlsItem.quality,
                                vip_only = hlsItem.vip_only,
                                fid = hlsItem.fid,
                                filename = hlsItem.fileName,
                                dateline = hlsItem.dateline,
                                format = hlsItem.format,
                                hdr = hlsItem.hdr,
                                h265 = hlsItem.is_h265,
                                fps = hlsItem.fps,
                                bitstream = hlsItem.bitrate,
                                size_bytes = hlsItem.file_size,
                                original = hlsItem.org != 0 ? 1 : 0
                            });
                        }
                    }
                }
            }
        }
        return qualityItems;
    }

    /// <summary>
    /// 提示类型变化时刷新提示文本，并记录片头提示的显示时间
    /// </summary>
    private void MediaPlayerSwitch_HasTipChanged()
    {
        // Each tip state builds a fresh TipText. Only Opening and Recommended record
        // _openingTipShownAt, so TryAutoHideOpeningTip acts only on those two.
        switch (MediaPlayerSwitch.HasTip)
        {
            case TipType.None:
                MediaPlayerSwitch.TipText = new List<TipModel>();
                _openingTipShownAt = null;
                break;
            case TipType.Hoppy:
                _openingTipShownAt = null;
                MediaPlayerSwitch.TipText = new List<TipModel>
                {
                    new TipModel { Text = "Video choppy," },
                    new TipModel { Text = "switch resolution", Type = 1 },
                    new TipModel { Text = "❌", Type = 1 }
                };
                break;
            case TipType.Ending:
                _openingTipShownAt = null;
                MediaPlayerSwitch.TipText = new List<TipModel>
                {
                    new TipModel { Text = "❌", Type = 1 },
                    new TipModel { Text = "Ignore Ending" },
                    new TipModel { Text = EpisodeTitle.end, Type = 1 },
                    new TipModel { Text = "s," },
                    new TipModel { Text = "Next", Type = 1 }
                };
                break;
            case TipType.Opening:
                _openingTipShownAt = DateTime.Now;
                MediaPlayerSwitch.TipText = new List<TipModel>
                {
                    new TipModel { Text = "Skipped Opening" },
                    new TipModel { Text = EpisodeTitle.start, Type = 1 },
                    new TipModel { Text = "s," },
                    new TipModel { Text = "Reset", Type = 1 }
                };
                break;
            case TipType.Recommended:
                _openingTipShownAt = DateTime.Now;
                MediaPlayerSwitch.TipText = new List<TipModel>
                {
                    new TipModel { Text = "Skipped Recommended Opening" },
                    new TipModel { Text = EpisodeTitle.start, Type = 1 },
                    new TipModel { Text = "s," },
                    new TipModel { Text = "Reset", Type = 1 }
                };
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 片头提示显示满 5 秒后自动隐藏，并为剧集片头时间投票（推荐片头同时标记）
    /// </summary>
    private void TryAutoHideOpeningTip()
    {
        // Only Opening and Recommended tips auto-hide, and only when a display time was recorded.
        if (MediaPlayerSwitch.HasTip != TipType.Opening && MediaPlayerSwitch.HasTip != TipType.Recommended)
        {
            return;
        }
        if (!_openingTipShownAt.HasValue)
        {
            return;
        }
        // The tip stays visible until OPENING_TIP_AUTO_HIDE_SECONDS have passed since it was
        // shown.
        if (DateTime.Now - _openingTipShownAt.Value < TimeSpan.FromSeconds(OPENING_TIP_AUTO_HIDE_SECONDS))
        {
            return;
        }

        // The tip kind is captured before the reset, because the vote step below depends on
        // whether it was Recommended.
        var shownTip = MediaPlayerSwitch.HasTip;
        MediaPlayerSwitch.HasTip = TipType.None;

        // A vote is sent only for box_type 2 with a positive start time. The tip is still hidden
        // when no vote is sent.
        if (MTDetail?.box_type != 2 || EpisodeTitle == null || EpisodeTitle.start <= 0)
        {
            return;
        }

        // A missing episode counts as season 1, episode 1.
        int season = Episode?.season ?? 1;
        int episode = Episode?.episode ?? 1;
        int start = EpisodeTitle.start;
        if (shownTip == TipType.Recommended)
        {
            // A Recommended tip is also marked. When start_is_multi is 1, episode 0 is sent in
            // place of the episode number.
            _ = MbpInterface.TV_episode_title_markAsync(MTDetail.id, season, EpisodeTitle.start_is_multi == 1 ? 0 : episode, start, -1L, "add");
        }
        _ = MbpInterface.TV_episode_title_voteAsync(MTDetail.id, season, episode, start, -1L);
    }

    /// <summary>
    /// 引擎时间轴更新时，若 Ending 返回窗口仍开着（未 SkipEndingNext / 未关闭去掉），在到片巳结尾前 EpisodeTitle.end 秒内把 <see cref="TipType.Ending"/> 拉回来——
    /// 因解码线程连续播放等常会把 <see cref="MediaPlayerSwitch.HasTip"/> 抢覆盖。
    /// </summary>
    private void CheckSkipEndingTip(double timeSeconds)
    {
        // Nothing is done for non-TV items, when no title times are available, or after the ending
        // note was closed.
        if (MTDetail?.box_type != 2
            || EpisodeTitle == null
            || _isSkipEndingNoteClosed)
        {
            return;
        }

        int endSeconds = EpisodeTitle.end;
        if (endSeconds <= 0)
        {
            return;
        }

        double totalSec = MediaPlayerSwitch.MediaLength.TotalSeconds;
        if (totalSec <= 0)
        {
            return;
        }

        // For example, with a total of 1500 s and end = 90, any time from 1410 s onward forces the
        // Ending tip.
        bool inEndingWindow = timeSeconds >= totalSec - endSeconds;
        if (inEndingWindow)
        {
            if (MediaPlayerSwitch.HasTip != TipType.Ending)
            {
                MediaPlayerSwitch.HasTip = TipType.Ending;
            }
            return;
        }

        // Outside the window, for example after seeking back, an Ending tip is cleared. Other tips
        // are left untouched.
        if (MediaPlayerSwitch.HasTip == TipType.Ending)
        {
            MediaPlayerSwitch.HasTip = TipType.None;
        }
    }

    /// <summary>
    /// 引擎缓冲状态回调
    /// </summary>
    /// <param name="e"></param>
    private void BufferingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // IsBuffering is checked again because the timer event can arrive after buffering has
        // already stopped.
        if (MediaPlayerSwitch.IsBuffering)
        {
            WindowPublish(new Dictionary<string, object>() { { "HasTip", TipType.Hoppy } });
        }
    }
}
