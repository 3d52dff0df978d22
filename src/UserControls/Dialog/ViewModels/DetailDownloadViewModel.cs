/*
 * Drives the quality-selection dialog shown before a download starts. OnDialogOpened either takes
 * a detail and episode passed in directly (Title "Native"), or fetches them from an id/box_type
 * dictionary (Title "Browser"). It then runs the download-URL request inside a loading dialog and
 * stores the parsed quality list, turning HLS groups into ordinary items when the plain list is
 * empty. QualitySelectCommand closes with Yes and hands the chosen item, detail and episode back
 * to the caller. CompletedCommand closes with No and, for "Downloadlist", publishes navigation
 * messages whose target depends on the Title set at open time.
 */
using System.Globalization;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    using static DalroTia.App;

    internal class DetailDownloadViewModel : BindableBase, IDialogAware
    {
        private MTDetailModel? _mTDetail;
        private QualityLstModel? _qualityLst;
        private EpisodeItem? _episode;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public MTDetailModel? MTDetail
        {
            get { return _mTDetail; }
            set { SetProperty(ref _mTDetail, value); }
        }
        public EpisodeItem? Episode
        {
            get { return _episode; }
            set { SetProperty(ref _episode, value); }
        }
        public QualityLstModel? QualityLst
        {
            // Lazily creates an empty model so HasHLS and bindings never dereference null before
            // the request completes; this path assigns the field directly and raises no change
            // notification.
            get { return _qualityLst ?? (_qualityLst = new QualityLstModel()); }
            set
            {
                // HasHLS and both footer texts are computed properties, so they are re-announced
                // here, and only when the list object actually changes.
                if (SetProperty(ref _qualityLst, value))
                {
                    RaisePropertyChanged(nameof(HasHLS));
                    RaisePropertyChanged(nameof(HlsAudioPriorityPrefixText));
                    RaisePropertyChanged(nameof(HlsAudioPriorityLinkText));
                }
            }
        }
        /// <summary>
        /// True only when the flag is set and at least one HLS group exists; a flagged response
        /// with a null or empty group list counts as no HLS.
        /// </summary>
        public bool HasHLS => QualityLst.hasHLS && QualityLst.hlsGroupedFiles != null && QualityLst.hlsGroupedFiles.Count > 0;
        /// <summary>
        /// Both footer properties call the same helper and take different parts of its tuple, so
        /// the prefix and link text always come from one source.
        /// </summary>
        public string HlsAudioPriorityPrefixText => AppLocalizedStrings.HlsAudioPriorityFooterText().Item1;
        public string HlsAudioPriorityLinkText => AppLocalizedStrings.HlsAudioPriorityFooterText().Item2;
        /// <summary>
        /// A plain auto-property with no change notification; OnDialogOpened sets it to "Native" or
        /// "Browser", and CompletedCommand reads it to pick the navigation target.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult>? RequestClose;
        public DelegateCommand<object> OpenAudioLanguagePriorityCommand { get; set; }
        public DelegateCommand<object> CompletedCommand { get; set; }
        public DelegateCommand<object> QualitySelectCommand { get; set; }
        public DetailDownloadViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            CompletedCommand = new DelegateCommand<object>(p =>
            {
                // Appending "" turns a null parameter into an empty string, so the comparisons
                // cannot throw, and any value other than the two handled ones does nothing.
                if (p + "" == "Downloadlist")
                {
                    // The dialog is closed first; navigation is then published to whichever window
                    // opened it.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    // Native origin sends two messages to the main window: the main region goes
                    // back first, then switches to the downloads view.
                    if (Title?.Equals("Native") ?? false)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new()
                        {
                            {PrismManager.MainViewRegionName , "GoBack"}
                        }));
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new()
                        {
                            {PrismManager.MainViewRegionName , PrismManager.DownloadsView}
                        }));
                    }
                    else
                    {
                        // Browser origin instead asks the embedded-browser window to switch its
                        // page to Downloads.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindowViewModel, new()
                        {
                            {"PageSwitch", $"Downloads"}
                        }));
                    }
                    return;
                }
                if (p + "" == "Close") 
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            QualitySelectCommand = new DelegateCommand<object>(p =>
            {
                if (p is QualityItemModel qualityItem)
                {
                    // An item with nonzero vip_only is blocked only when user info exists and
                    // reports isvip 0; the VIP page opens and the dialog stays open. With no user
                    // info the comparison is false and the selection goes through.
                    if (qualityItem.vip_only != 0)
                    {
                        if (GlobalVariable.UserInfo?.isvip == 0) //VIP
                        {
                            BrowserAuthHelper.OpenAuthenticated(_dialog, GlobalVariable.ServerVariable.url_vip);
                            return;
                        }
                    }

                    var dialogParameters = new DialogParameters()
                    {
                        { "value", p },
                        { "MTDetail", MTDetail },
                        { "Episode", Episode },
                    };

                    // Yes together with these parameters is the only way this dialog reports a
                    // chosen quality to its caller.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, dialogParameters));
                }
            });

            OpenAudioLanguagePriorityCommand = new DelegateCommand<object>(OpenAudioLanguagePriority);
        }
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Both opening paths must leave MTDetail set, and Episode set for a series, before the
        /// shared download-URL request at the end runs.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // The presence of the "MTDetail" key alone selects the native path; its episode may be
            // absent, which leaves Episode null.
            if (parameters.ContainsKey("MTDetail"))
            {
                Title = "Native";
                MTDetail = parameters.GetValue<MTDetailModel>("MTDetail");
                Episode = parameters.GetValue<EpisodeItem>("Episode");
            }
            else
            {
                Title = "Browser";
                var dic = parameters.GetValue<Dictionary<string, string>>("BrowserDownload");
                // Without both id and box_type no detail is loaded, and the dialog closes before
                // the download request below.
                if (dic.TryGetValue("id", out string? id) && dic.TryGetValue("box_type", out string? box_type))
                {
                    var res = await MbpInterface.MovieTV_detailAsync(int.Parse(box_type), int.Parse(id));
                    var model = IFHandle.Analyze<MTDetailModel>(res, out CodeMsgModel codeMsg);
                    if (model != null)
                    {
                        MTDetail = model;
                        // An episode lookup happens only when the loaded detail has box_type 2 and
                        // the dictionary carries both season and episode; otherwise Episode stays
                        // null.
                        if (model.box_type == 2 && dic.TryGetValue("season", out string? season) && dic.TryGetValue("episode", out string? strEpisode))
                        {
                            var resEpisode = await MbpInterface.TV_episodeAsync(model.id, int.Parse(season));
                            var tvEpisodeLst = IFHandle.Analyze<List<EpisodeItem>>(resEpisode, out CodeMsgModel codeMsgEpisode);
                            // The episode is matched by its number within the fetched season list;
                            // if the list failed to parse or holds no match, the episode
                            // response's message is shown and the dialog closes.
                            var episode = tvEpisodeLst?.FirstOrDefault(x => x.episode == int.Parse(strEpisode));
                            if (episode == null)
                            {
                                DialogParameters dialogParameters = new DialogParameters()
                                {
                                    { "Msg", codeMsgEpisode }
                                };
                                _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters);
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                return;
                            }
                            Episode = episode;
                        }
                    }
                    else
                    {
                        // A detail that fails to parse shows the server message and closes without
                        // requesting download URLs.
                        DialogParameters dialogParameters = new DialogParameters()
                        {
                            { "Msg", codeMsg }
                        };
                        _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters);
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        return;
                    }
                }
            }
            // Catches a native caller that passed a null detail, as well as a browser dictionary
            // that lacked id or box_type.
            if (MTDetail == null)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                return;
            }
            // The loading dialog runs the download-URL task; without an episode, season and
            // episode are sent as 0. A non-Yes result from the loading dialog closes this dialog.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
            {
                { "task", MbpInterface.MovieTV_downloadurl_v2Async(MTDetail.box_type,MTDetail.id,Episode?.season??0,Episode?.episode??0) }
            }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    // On Yes, the loading dialog returns the raw response text under "request".
                    var request = args.Parameters.GetValue<string>("request");

                    var qualityLst = IFHandle.Analyze<QualityLstModel>(request, out CodeMsgModel codeMsg);
                    if (qualityLst != null)
                    {
                        // Parse HLS files from the response
                        QualityLstModel.ParseHLSFromList(qualityLst, request);
                        
                        // If HLS is present, also convert HLS items to list for compatibility
                        if (qualityLst.hasHLS && qualityLst.hlsGroupedFiles != null && qualityLst.hlsGroupedFiles.Count > 0)
                        {
                            // Convert HLS groups to quality list items for display
                            if (qualityLst.list == null || qualityLst.list.Count == 0)
                            {
                                // HLS groups are converted only when the plain list is null or
                                // empty, so a response that already has list items keeps them
                                // unchanged.
                                qualityLst.list = ConvertHLSToQualityList(qualityLst);
                            }
                        }
                        
                        // Assigned only after the list is final, so the setter's notifications
                        // report HasHLS and the footer texts for complete data.
                        QualityLst = qualityLst;
                    }
                    else
                    {
                        // On a parse failure the message is shown but the dialog stays open, and
                        // QualityLst keeps its previous value.
                        DialogParameters dialogParameters = new DialogParameters()
                        {
                            { "Msg", codeMsg }
                        };
                        _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters);
                    }
                }
                else
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }

        private void OpenAudioLanguagePriority(object a)
        {
            // The dialog receives a copy of the saved priority pairs, or an empty list if there is
            // no setting, so edits there do not touch the stored collection until OK.
            var currentList = GlobalVariable.SettingConstant?.AudioDownloadLanguagePriority?.ToList()
                ?? new List<KeyValuePair<string, string>>();
            DialogParameters dialogParameters = new()
            {
                { "PriorityList", currentList }
            };
            _dialog.ShowDialog(PrismManager.AudioLanguagePriorityView, dialogParameters, args =>
                {
                    if (args.Result == ButtonResult.OK)
                    {
                        var updatedList = args.Parameters.GetValue<List<KeyValuePair<string, string>>>("PriorityList");
                        // Cancel, a missing list, or absent settings leave the stored priority
                        // unchanged; otherwise it is replaced with a new collection built from the
                        // returned pairs.
                        if (updatedList != null && GlobalVariable.SettingConstant != null)
                            GlobalVariable.SettingConstant.AudioDownloadLanguagePriority =
                                new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, string>>(updatedList);
                    }
                });
        }
        
        /// <summary>
        /// 将HLS分组转换为质量列表项以便在UI中展示
        /// </summary>
        /// <param name="qualityLst">包含HLS信息的质量列表</param>
        /// <returns>包含HLS质量项的列表</returns>
        private List<QualityItemModel> ConvertHLSToQualityList(QualityLstModel qualityLst)
        {
            // Items are added group by group: the group's original file first, then each of its
            // HLS entries that has a valid URL, in their original order.
            var qualityItems = new List<QualityItemModel>();
            
            if (qualityLst.hlsGroupedFiles != null)
            {
                foreach (var hlsGroup in qualityLst.hlsGroupedFiles)
                {
                    // 添加原始MP4文件（如果存在）
                    string? fileName = hlsGroup.orgFile?.filename;
                    // The group name comes from the original file, or else from the first HLS
                    // entry; it fills in for HLS entries that have no file name of their own.
                    if (string.IsNullOrWhiteSpace(fileName) && hlsGroup.qualityList != null && hlsGroup.qualityList.Count > 0)
                        fileName = hlsGroup.qualityList.FirstOrDefault()?.fileName;

                    // The original file is added only when it has a non-blank path; a blank
                    // quality label is set to "org" on the group's own object, not on a copy.
                    if (hlsGroup.orgFile != null && !string.IsNullOrWhiteSpace(hlsGroup.orgFile.path))
                    {
                        if (string.IsNullOrWhiteSpace(hlsGroup.orgFile.quality))
                            hlsGroup.orgFile.quality = "org";
                        qualityItems.Add(hlsGroup.orgFile);
                    }
                    
                    // 添加HLS质量选项
                    if (hlsGroup.qualityList != null)
                    {
                        foreach (var m3u8qualityItem in hlsGroup.qualityList)
                        {
                            if (m3u8qualityItem.hasValidURL)
                            {
                                // 格式化比特率显示
                                string formattedBitstream = "";
                                // A blank bitrate leaves the text empty. A positive integer is
                                // scaled with 1024: 2048 gives "2.0MB/s", 1536 gives "1.5MB/s",
                                // and 512 gives "512KB/s". Anything else, including "0" or
                                // "1.5MB", keeps its raw text with "/s" appended unless it already
                                // ends that way, giving "0/s" or "1.5MB/s".
                                if (!string.IsNullOrWhiteSpace(m3u8qualityItem.bitrate))
                                {
                                    // 尝试解析比特率为整数（可能是纯数字或带KB/s等后缀）
                                    if (int.TryParse(m3u8qualityItem.bitrate, out int bitrateInt) && bitrateInt > 0)
                                    {
                                        // 分辨率选择显示比特率时同样使用1024
                                        if (bitrateInt >= 1024)
                                        {
                                            double mbps = bitrateInt / 1024.0;
                                            // The invariant culture keeps a dot as the decimal
                                            // separator whatever the user's locale.
                                            formattedBitstream = string.Format(CultureInfo.InvariantCulture, "{0:0.0}MB/s", mbps);
                                        }
                                        else
                                        {
                                            formattedBitstream = string.Format(CultureInfo.InvariantCulture, "{0}KB/s", bitrateInt);
                                        }
                                    }
                                    else
                                    {
                                        // 如果无法解析为整数，直接使用原始值，但添加/s后缀
                                        formattedBitstream = m3u8qualityItem.bitrate;
                                        if (!formattedBitstream.EndsWith("/s"))
                                        {
                                            formattedBitstream += "/s";
                                        }
                                    }
                                }
                                
                                // The new item takes the HLS entry's m3u8 URL and quality label. A
                                // non-positive file size becomes null, and the file name falls
                                // back to the group name.
                                var qualityItem = new QualityItemModel
                                {
                                    // 使用m3u8的URL作为主要下载链接
                                    m3u8_url = m3u8qualityItem.m3u8_url,
                                    // 保留原始质量标签（如1080、720等）作为分辨率显示
                                    quality = m3u8qualityItem.quality,
                                    vip_only = m3u8qualityItem.vip_only,
                                    fid = m3u8qualityItem.fid,
                                    filename = !string.IsNullOrWhiteSpace(m3u8qualityItem.fileName) ? m3u8qualityItem.fileName : fileName,
                                    dateline = m3u8qualityItem.dateline,
                                    // 添加HLS特有的属性用于UI展示
                                    size_bytes = m3u8qualityItem.file_size > 0 ? m3u8qualityItem.file_size : null,
                                    format = m3u8qualityItem.format,
                                    hdr = m3u8qualityItem.hdr,
                                    h265 = m3u8qualityItem.is_h265,
                                    fps = m3u8qualityItem.fps,
                                    // 添加比特率显示
                                    bitstream = formattedBitstream
                                };
                                
                                qualityItems.Add(qualityItem);
                            }
                        }
                    }
                }
            }
            
            return qualityItems;
        }
    }
}
