/*
 * Backs a popup list of video qualities for a title or episode. A keyed Prism message delivers the
 * quality list, along with the title detail and episode when present. When the list is empty,
 * grouped HLS data is flattened into quality items, and every item with a completed download still
 * on disk is flagged as downloaded. Clicking an item closes the popup, sends non-VIP users to the
 * VIP page for VIP-only items, and switches to the local file when one exists. It then may record
 * the chosen quality tier and sends the item to the player view model. The constructor publishes
 * an unsubscribe message before subscribing, so instances already listening drop their handler and
 * only the newest one receives quality messages.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Downloader;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System.IO;
using System.Reflection.PortableExecutable;
using Prism.Services.Dialogs;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    /// <summary>
    /// Shares state through _mtDetail, _episode and QualityLst, which the message handler sets and
    /// the click command reads later.
    /// </summary>
    class VideoQualityLstViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        /// <summary>
        /// Context of the last quality-list message. Each field is overwritten only when the
        /// message carries a value of the matching type; otherwise the earlier value stays. A null
        /// episode means downloads are matched against entries that have no episode.
        /// </summary>
        private MTDetailModel? _mtDetail;
        private EpisodeItem? _episode;

        private QualityLstModel _qualityLst;
        public QualityLstModel QualityLst
        {
            get => _qualityLst;
            set
            {
                // The change notification fires before the HLS conversion, and the list is filled
                // in on the same model object afterwards. A sender-supplied non-empty list is
                // never replaced.
                SetProperty(ref _qualityLst, value);

                // 如果还没有 list 但有 HLS 数据，先转换 HLS 到 list
                if (value != null && value.hasHLS && (value.list == null || value.list.Count == 0))
                {
                    value.list = ConvertHLSToQualityList(value);
                }
                
                // 在UI线程上执行匹配逻辑
                if (value != null && _mtDetail != null)
                {
                    // Invoke runs synchronously, so IsDownloaded flags are set before the setter
                    // returns. Matching is skipped until a message has supplied a title detail.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MatchDownloadedItemsWithQualityList(value, _mtDetail, _episode);
                    });
                }
            }
        }

        /// <summary>
        /// 将QualityLstModel中的HLS数据转换为list格式
        /// </summary>
        private List<QualityItemModel> ConvertHLSToQualityList(QualityLstModel qualityLst)
        {
            // Builds the list group by group: the group's original file comes first, followed by
            // its HLS items that have a valid URL. The original file object is changed in place
            // and added by reference, not copied.
            var resultList = new List<QualityItemModel>();

            if (qualityLst.hlsGroupedFiles != null)
            {
                foreach (var group in qualityLst.hlsGroupedFiles)
                {
                    // 获取文件名
                    var fileName = group.orgFile?.filename;
                    // When the original file has no name, the first HLS item's file name is used,
                    // and it also serves as the fallback name for HLS items below.
                    if (string.IsNullOrWhiteSpace(fileName) && group.qualityList != null && group.qualityList.Count > 0)
                    {
                        fileName = group.qualityList.FirstOrDefault()?.fileName;
                    }
                    
                    // 添加原始文件
                    if (group.orgFile != null && !string.IsNullOrWhiteSpace(group.orgFile.path))
                    {
                        // 确保原始文件有文件名
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            group.orgFile.filename = fileName;
                        }
                        // Every original file gets the flag 1 and, when no quality label is
                        // present, the label "org".
                        group.orgFile.original = 1; // 标记为原始画质
                        if (string.IsNullOrWhiteSpace(group.orgFile.quality))
                        {
                            group.orgFile.quality = "org";
                        }
                        
                        // 规范化bitstream格式：如果是数字（KiB），转换为带单位的格式
                        if (!string.IsNullOrWhiteSpace(group.orgFile.bitstream))
                        {
                            string bitstream = group.orgFile.bitstream;
                            // 如果bitstream是纯数字，假设单位是KiB，转换为带单位的格式
                            if (int.TryParse(bitstream, out var bitrateValue))
                            {
                                // 先转换为字节，然后转换为合适的单位
                                long bytes = bitrateValue * 1024L; // KiB to bytes
                                double value;
                                string unit;
                                if (bytes >= 1024 * 1024 * 1024)
                                {
                                    value = bytes / (1024.0 * 1024.0 * 1024.0);
                                    unit = "GB";
                                }
                                else if (bytes >= 1024 * 1024)
                                {
                                    value = bytes / (1024.0 * 1024.0);
                                    unit = "MB";
                                }
                                else if (bytes >= 1024)
                                {
                                    value = bytes / 1024.0;
                                    unit = "KB";
                                }
                                else
                                {
                                    // Only reached for zero or negative inputs, so "0" becomes
                                    // "0.0Bytes/s".
                                    value = bytes;
                                    unit = "Bytes";
                                }
                                // The invariant culture keeps the decimal separator a dot whatever
                                // the user's locale.
                                group.orgFile.bitstream = $"{value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}{unit}/s";
                            }
                            else
                            {
                                // 已经包含单位，检查是否需要规范化（将KB/s大数值转换为MB/s）
                                if (bitstream.EndsWith("KB/s", StringComparison.OrdinalIgnoreCase) || 
                                    bitstream.EndsWith("kb/s", StringComparison.OrdinalIgnoreCase))
                                {
                                    // 提取数值部分
                                    string numberPart = bitstream.Replace("KB/s", "", StringComparison.OrdinalIgnoreCase)
                                                                    .Replace("kb/s", "", StringComparison.OrdinalIgnoreCase)
                                                                    .Trim();
                                    if (double.TryParse(numberPart, System.Globalization.NumberStyles.Any, 
                                        System.Globalization.CultureInfo.InvariantCulture, out var kbValue))
                                    {
                                        // 如果数值 >= 1024，转换为MB/s
                                        if (kbValue >= 1024.0)
                                        {
                                            double mbValue = kbValue / 1024.0;
                                            group.orgFile.bitstream = $"{mbValue:0.0}MB/s";
                                        }
                                    }
                                }
                            }
                        }
                        
                        resultList.Add(group.orgFile);
                    }

                    // 添加高清化文件
                    if (group.qualityList != null)
                    {
                        foreach (var m3u8Item in group.qualityList)
                        {
                            // HLS items without a valid URL are dropped from the list entirely.
                            if (m3u8Item.hasValidURL)
                            {
                                // 转换M3U8Item到QualityItemModel
                                string bitstreamValue = "";
                                if (!string.IsNullOrWhiteSpace(m3u8Item.bitrate))
                                {
                                    // 尝试解析bitrate并转换为合适的单位
                                    if (int.TryParse(m3u8Item.bitrate, out var bitrateValue) && bitrateValue > 0)
                                    {
                                        if (bitrateValue >= 1024)
                                        {
                                            // >= 1024 KB/s，转换为MB/s
                                            double mbValue = bitrateValue / 1024.0;
                                            bitstreamValue = $"{mbValue:0.0}MB/s";
                                        }
                                        else
                                        {
                                            // < 1024 KB/s，保持为KB/s
                                            bitstreamValue = $"{bitrateValue:0.0}KB/s";
                                        }
                                    }
                                    else
                                    {
                                        // 不是纯数字，可能已经包含单位，直接使用
                                        bitstreamValue = m3u8Item.bitrate;
                                        // Text bitrates get a "/s" suffix so they read as rates,
                                        // as in "4MB" becoming "4MB/s".
                                        if (!bitstreamValue.EndsWith("/s"))
                                        {
                                            bitstreamValue += "/s";
                                        }
                                    }
                                }
                                
                                // The item's own file name wins over the group name. A size of
                                // zero or below becomes null, and any nonzero org value collapses
                                // to an original flag of 1.
                                var qualityItem = new QualityItemModel
                                {
                                    m3u8_url = m3u8Item.m3u8_url,
                                    quality = m3u8Item.quality,
                                    vip_only = m3u8Item.vip_only,
                                    fid = m3u8Item.fid,
                                    filename = !string.IsNullOrWhiteSpace(m3u8Item.fileName) ? m3u8Item.fileName : fileName,
                                    dateline = m3u8Item.dateline,
                                    format = m3u8Item.format,
                                    hdr = m3u8Item.hdr,
                                    h265 = m3u8Item.is_h265,
                                    fps = m3u8Item.fps,
                                    bitstream = bitstreamValue,
                                    size_bytes = m3u8Item.file_size > 0 ? m3u8Item.file_size : null,
                                    original = m3u8Item.org != 0 ? 1 : 0
                                };
                                resultList.Add(qualityItem);
                            }
                        }
                    }
                }
            }

            return resultList;
        }

        public VideoQualityLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog; 
            // Sent before this instance subscribes, so the message reaches only earlier instances,
            // whose handlers unsubscribe themselves.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object> { { "Unsubscribe", null } }));
            // Passing false holds the subscription by a weak reference. The filter only lets
            // through messages keyed to this view model, and the handler runs on the publisher's
            // thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.VideoQualityLstViewModel));

            ListViewItemMouseDownCommand = new DelegateCommand<object>((p) =>
            {
                if (p is QualityItemModel qualityItem)
                {
                    // The popup is told to close before any check, so it closes even when the
                    // click leads to nothing else.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object> { { "PopVideoQuality", false } }));
                    // Clicking the item that is already selected does nothing beyond closing the
                    // popup.
                    if (!qualityItem.IsSelected)
                    {
                        // 非VIP用户点击VIP画质时打开VIP页面
                        if (qualityItem.vip_only != 0 && App.GlobalVariable.UserInfo?.isvip == 0)
                        {
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
                            return;
                        }

                        // An item with neither a local path nor a stream URL cannot be played, so
                        // the selection stays unchanged.
                        if (string.IsNullOrWhiteSpace(qualityItem.path) && string.IsNullOrWhiteSpace(qualityItem.m3u8_url))
                        {
                            return;
                        }

                        // 先设置其他项为非选中状态
                        if (QualityLst.list != null)
                        {
                            // Selection is exclusive, and an item counts as the clicked one only
                            // by reference equality.
                            foreach (var item in QualityLst.list)
                            {
                                item.IsSelected = item == qualityItem;
                            }
                        }

                        // 如果选中的项已下载，尝试获取下载文件路径并设置到path
                        if (qualityItem.IsDownloaded && _mtDetail != null)
                        {
                            // Uses the same filter as the downloaded-flag pass: the download must
                            // be completed, belong to the same title, and have the same episode,
                            // or have no episode when none is set. DownloadQualityMatcher then
                            // picks the download matching this quality.
                            var downloadItem = App.Context.DownloadLstGet()
                                .Where(x => 
                                    x.Status == DownloadStatus.Completed &&
                                    x.MTDetail?.id == _mtDetail.id &&
                                    ((_episode != null && x.Episode != null && x.Episode.id == _episode.id) ||
                                     (_episode == null && x.Episode == null)))
                                .ToList()
                                .FirstOrDefault(downloadItem => DownloadQualityMatcher.Matches(qualityItem, downloadItem.QualityItem, downloadItem.FileInfo.FullName));
                            
                            // The file is checked again because it may have been removed since the
                            // list was flagged. Clearing the stream URL changes the list item
                            // itself, so later clicks on it also play the local file.
                            if (downloadItem != null && File.Exists(downloadItem.FileInfo.FullName))
                            {
                                // 设置下载路径
                                qualityItem.path = downloadItem.FileInfo.FullName;
                                // 优先使用本地文件播放，清除M3U8 URL
                                qualityItem.m3u8_url = null;
                            }
                        }

                        // The tier is stored as the enum's integer. Original quality is remembered
                        // only when both the general setting and the original-quality setting are
                        // on; other tiers need only the general setting.
                        var playbackQualityTier = qualityItem.PlaybackQualityTier;
                        // 如果是原始画质，记录选择
                        if (playbackQualityTier == VideoQualityEnum.ORG)
                        {
                            if (App.GlobalVariable.SettingConstant.IsRememberQualitySelection &&
                                App.GlobalVariable.SettingConstant.IsRememberORG)
                            {
                                App.Context.RecordAdd(new EntityRecordItem
                                {
                                    Property = "Quality",
                                    Value = $"{(int)playbackQualityTier}",
                                });
                            }
                        }
                        else if (App.GlobalVariable.SettingConstant.IsRememberQualitySelection)
                        {
                            // 记录选择的画质
                            App.Context.RecordAdd(new EntityRecordItem
                            {
                                Property = "Quality",
                                Value = $"{(int)playbackQualityTier}",
                            });
                        }
                        // 发送消息到PlayerViewModel，包含QualityItemModel（包含M3U8 URL信息）
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "VideoInfo", qualityItem } })
                        );
                    }
                }
            });
        }

        public DelegateCommand<object> UnloadedCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dict = message.Value;
            if (dict == null)
                return;

            // Only the presence of the key matters; its value is ignored.
            if (dict.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }
            
            var model = dict.GetValueOrDefault("QualityLst");
            if (model is QualityLstModel qualityLstModel)
            {
                // Detail and episode are stored before QualityLst is assigned, because the setter
                // reads them to flag downloads.
                var mtDetailObj = dict.GetValueOrDefault("MTDetail");
                if (mtDetailObj is MTDetailModel mtDetailModel)
                {
                    _mtDetail = mtDetailModel;
                }
                
                var episodeObj = dict.GetValueOrDefault("Episode");
                if (episodeObj is EpisodeItem episodeItem)
                {
                    _episode = episodeItem;
                }
                
                QualityLst = qualityLstModel;
                // Runs after the setter, so a list converted from HLS data is already in place.
                // Only the first item flagged as selected is passed on.
                if (QualityLst?.list != null)
                {
                    var selectedQuality = QualityLst.list.FirstOrDefault(x => x.IsSelected);
                    if (selectedQuality != null)
                    {
                        DownloadQualityMatcher.ApplySelection(QualityLst.list, selectedQuality);
                    }
                }
            }
            else
            {
                // Handles a selection made elsewhere. It is ignored until a non-empty list has
                // been loaded.
                var selectObj = dict.GetValueOrDefault("SelectQualityItem");
                if (selectObj is QualityItemModel selectItem)
                {
                    if (QualityLst?.list != null && QualityLst.list.Count > 0)
                    {
                        var matchedItem = DownloadQualityMatcher.FindMatchingListItem(QualityLst.list, selectItem);

                        // When no list entry matches, the incoming item itself is passed as the
                        // selection.
                        DownloadQualityMatcher.ApplySelection(QualityLst.list, matchedItem ?? selectItem);
                    }
                }
            }
        }
        /// <summary>
        /// Only ever sets IsDownloaded to true and never clears it, so flags already on the items
        /// are kept. Missing files are skipped by the existence check.
        /// </summary>
        private void MatchDownloadedItemsWithQualityList(QualityLstModel qualityLst, MTDetailModel mtDetail, EpisodeItem? episode)
        {
            if (qualityLst.list == null || qualityLst.list.Count == 0)
            {
                return;
            }

            // 获取已下载的项目
            var downloadedItems = App.Context.DownloadLstGet()
                .Where(x => 
                    x.Status == DownloadStatus.Completed &&
                    x.MTDetail?.id == mtDetail.id &&
                    ((episode != null && x.Episode != null && x.Episode.id == episode.id) ||
                     (episode == null && x.Episode == null)))
                .ToList();

            // With no completed downloads for this title and episode, the per-item matching is
            // skipped.
            if (downloadedItems.Count == 0)
            {
                return;
            }

            // 遍历画质列表，检查是否有已下载的视频
            foreach (var qualityItem in qualityLst.list)
            {
                var downloadItem = downloadedItems.FirstOrDefault(downloadItem =>
                    DownloadQualityMatcher.Matches(qualityItem, downloadItem.QualityItem, downloadItem.FileInfo.FullName));

                // A download record counts only while its file is still on disk.
                if (downloadItem != null && File.Exists(downloadItem.FileInfo.FullName))
                {
                    qualityItem.IsDownloaded = true;
                }
            }
        }
    }
}
