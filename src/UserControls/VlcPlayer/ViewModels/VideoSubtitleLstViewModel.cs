/*
 * Runs the player's subtitle menu. One shared view model takes Prism bus messages addressed to
 * PrismManager.VideoSubtitleLstViewModel, plus bound UI commands, and turns them into subtitle
 * server calls, OpenSubtitles searches and updates to the Subtitle model the menu binds to. Online
 * subtitles, the user's own subtitles and downloaded ones are merged into one list with a "My
 * Subtitle" group. OpenSubtitles results are kept in a separate list that IsOpenSubtitle switches
 * in. Background reloads snapshot the current title and episode and drop their results once
 * playback has moved on. Chosen content goes to SubtitleContentViewModel and popup visibility to
 * PlayerView through bus messages.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    /// <summary>
    /// Besides the Subtitle model, the instance holds MTDetail, Episode and VideoInfo for the title
    /// being played. Nearly every server request below reads its box_type, id, season and episode
    /// from these properties at the moment the request is built.
    /// </summary>
    internal class VideoSubtitleLstViewModel : BindableBase
    {
        #region 单例实例管理

        // 静态实例引用，确保全局只有一个活动实例
        private static VideoSubtitleLstViewModel? _activeInstance;
        /// <summary>
        /// Serializes access to _activeInstance between GetOrCreate, the constructor and
        /// GetKnownSubtitlesSnapshot. The constructor takes this lock again while GetOrCreate
        /// already holds it. Monitor locks are reentrant on the same thread, so that nested entry
        /// does not block.
        /// </summary>
        private static readonly object ActiveLock = new();

        /// <summary>
        /// 获取当前活动的 ViewModel 实例
        /// </summary>
        public static VideoSubtitleLstViewModel GetOrCreate(
            IEventAggregator eventAggregator,
            IDialogService dialog)
        {
            // Once an instance exists, later calls return it and ignore the services passed in.
            // The constructor also writes _activeInstance itself, so a view model created directly
            // with new replaces whatever GetOrCreate returns afterwards.
            lock (ActiveLock)
            {
                if (_activeInstance != null)
                {
                    return _activeInstance;
                }
                _activeInstance = new VideoSubtitleLstViewModel(eventAggregator, dialog);
                return _activeInstance;
            }
        }

        #endregion

        #region 事件总线消息处理

        /// <summary>
        /// Dispatches a bus message by its keys in a fixed order and stops at the first branch that
        /// matches. For example, a message carrying both LanguageSelected and SubtitleItem is
        /// handled only as a language selection. It runs on the publisher's thread because of
        /// ThreadOption.PublisherThread, and the subscription filter only lets through messages
        /// whose Key equals PrismManager.VideoSubtitleLstViewModel.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var data = message.Value;
            if (data == null)
            {
                return;
            }

            // Part of the single-instance handshake. A new instance makes itself active and then
            // publishes this key, so every older instance still subscribed sees it is no longer
            // _activeInstance and removes its own handler. The active instance ignores the message
            // and stays subscribed.
            if (data.ContainsKey("Unsubscribe"))
            {
                // 只允许当前活动实例处理，旧实例取消订阅
                if (_activeInstance != this)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                }
                return;
            }

            // 语言选择消息
            if (data.GetValueOrDefault("LanguageSelected") is SubtitleLangItemModel langItem)
            {
                // Unlike LanguageSelectionChangedCommand, this path applies no IsOpenSubtitle,
                // initialization or duplicate checks before searching.
                HandleLanguageSelection(langItem);
                return;
            }

            // 播放器切换影片时刷新字幕（电影/剧集切换后重新拉取线上字幕与已选状态）
            if (data.GetValueOrDefault("MTDetail") is MTDetailModel mtDetail &&
                data.GetValueOrDefault("VideoInfo") is QualityItemModel videoInfoModel)
            {
                // A playback-change message needs both MTDetail and VideoInfo to enter this
                // branch. Episode is optional, and a missing one counts as zeros in the
                // comparisons below.
                var episode = data.GetValueOrDefault("Episode") as EpisodeItem;
                // Compares only id and box_type, so another episode of the same title still counts
                // as the same title here. This flag only decides below whether the cached
                // OpenSubtitles list is dropped.
                var isSameOnlineMovieTV = MTDetail != null &&
                    MTDetail.id == mtDetail.id &&
                    MTDetail.box_type == mtDetail.box_type;
                // Passes the old identity from the current properties and the new one from the
                // message, with 0 for any missing part. For example, a title with id 42 and no
                // episode switching to title 57, episode id 900, season 1, episode 3 passes
                // 42,0,0,0 then 57,900,1,3. SubtitleTranslateRules decides from these whether the
                // on-screen subtitle is cleared.
                var shouldClearDisplayedSubtitle = SubtitleTranslateRules.ShouldClearDisplayedSubtitleOnPlaybackChange(
                    MTDetail?.id ?? 0,
                    Episode?.id ?? 0,
                    Episode?.season ?? 0,
                    Episode?.episode ?? 0,
                    mtDetail.id,
                    episode?.id ?? 0,
                    episode?.season ?? 0,
                    episode?.episode ?? 0);
                if (shouldClearDisplayedSubtitle)
                {
                    // Dropping the pending item before the reload keeps a translated or uploaded
                    // subtitle of the old title out of the new title's "My Subtitle" group. It
                    // also stops that subtitle being used as the preferred selection.
                    _pendingTranslatedItem = null;
                    SubtitleTranslateRules.ResetTranslateSession();
                    PublishClearDisplayedSubtitle();
                }

                MTDetail = mtDetail;
                VideoInfo = videoInfoModel;
                // When the message carries no episode, the current Episode is kept unless the
                // displayed subtitle is being cleared. In that case Episode is reset, so requests
                // for the new title are not built with the old season and episode.
                if (episode != null)
                {
                    Episode = episode;
                }
                else if (shouldClearDisplayedSubtitle)
                {
                    Episode = null;
                }
                // The OpenSubtitles cache is dropped when clearing or when the id or box_type
                // changed. For example, a repeated message for the same title with no clear keeps
                // the cached OpenSubtitles list for the next OpenSubtitle click.
                ResetToOnlineSubtitleUi(shouldClearDisplayedSubtitle || !isSameOnlineMovieTV);
                // With a pending item, a positive sid is passed as the preferred selection and no
                // content is fetched or published. Without a pending item, the reload falls back
                // to the server's or the automatic selection and publishes that entry's content.
                _ = ReloadOnlineSubtitlesAsync(
                    _pendingTranslatedItem?.sid > 0 ? _pendingTranslatedItem.sid : null,
                    applySelectedContent: _pendingTranslatedItem == null);
                return;
            }

            // 翻译字幕完成通知
            if (data.GetValueOrDefault("TranslatedSubtitle") is SubtitleItemModel translated)
            {
                _ = SelectTranslatedSubtitleAsync(translated);
                return;
            }

            // 选中字幕通知（由列表订阅）
            if (data.GetValueOrDefault("SubtitleItem") is SubtitleItemModel selectedItem)
            {
                // A plain Subtitle item only updates the IsSelected flags of the online list and
                // loads nothing. OpenSubtitle and LocalSubtitle items are uploaded and then
                // selected; the boolean passed on chooses which upload endpoint is used.
                if (selectedItem.Type == SubtitleType.Subtitle)
                {
                    if (Subtitle.OnlineSubtitle != null)
                    {
                        foreach (var lang in Subtitle.OnlineSubtitle.list)
                        {
                            foreach (var sub in lang.subtitles)
                            {
                                // The match is by reference, so selectedItem must be the very
                                // object held in the online list. An equal copy leaves every entry
                                // unselected.
                                sub.IsSelected = sub == selectedItem;
                            }
                        }
                    }
                }
                else if (selectedItem.Type == SubtitleType.OpenSubtitle)
                {
                    // Prefers an already converted temporary file or a downloaded copy over the
                    // item's original file_path; ResolveExternalUploadPath fixes the order.
                    var path = ResolveExternalUploadPath(selectedItem);
                    _ = UploadAndSelectExternalSubtitleAsync(selectedItem, path, true);
                }
                else if (selectedItem.Type == SubtitleType.LocalSubtitle)
                {
                    var path = ResolveExternalUploadPath(selectedItem);
                    _ = UploadAndSelectExternalSubtitleAsync(selectedItem, path, false);
                }
            }
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// Registers the instance in three ordered steps: mark it active, publish Unsubscribe so
        /// older instances detach, then subscribe with a filter on the message Key. Because the
        /// subscription comes after the publish, this instance does not receive its own
        /// Unsubscribe. The false argument to Subscribe makes Prism hold the handler through a weak
        /// reference.
        /// </summary>
        public VideoSubtitleLstViewModel(
            IEventAggregator eventAggregator,
            IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // 标记为当前活动实例
            lock (ActiveLock)
            {
                _activeInstance = this;
            }

            // 先取消订阅，避免重复订阅
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>
            {
                {"Unsubscribe",null}
            }));
            // 订阅消息总线，接收语言选择消息
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                message => message.Key.Equals(PrismManager.VideoSubtitleLstViewModel));

            this.UnloadedCommand = new DelegateCommand<object>((object o) =>
            {
                // 不执行任何操作，避免控件卸载时清除选中状态
                // 实例管理由 GetOrCreate 统一负责
            });
            // The command parameter is turned into a string, so a null or unknown parameter
            // matches no case and does nothing. Of the cases below, only OpenSubtitle awaits
            // network work.
            this.SubtitleOperationCommand = new DelegateCommand<object>(async (object p) =>
            {
                switch ($"{p}")
                {
                    // Does nothing unless the OpenSubtitles list is showing. Switching back keeps
                    // Subtitle.OpenSubtitle, so a later OpenSubtitle click reuses the cached
                    // search instead of searching again.
                    case "OpenSubtitleBack":
                        if (!Subtitle.IsOpenSubtitle)
                        {
                            break;
                        }
                        // 离线字幕不属于OpenSubtitle服务器列表，切回在线列表
                        Subtitle.SubtitleLst = Subtitle.OnlineSubtitle;
                        Subtitle.IsOpenSubtitle = false;
                        break;
                    case "Subscene":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                        {
                            {"BorwserStart",null}
                        }));
                        // For box_type 1 the search text is title and year; for other box types it
                        // is title with season and episode. For example, title "Foo", season 2,
                        // episode 5 gives "Foo season2 episode5", and a box_type 1 "Foo" from 2010
                        // gives "Foo 2010". The text is appended to the configured search URL as
                        // it is.
                        string subSearchKeyWord = MTDetail.box_type != 1 ? $"{MTDetail.title} season{Episode?.season} episode{Episode?.episode}" : $"{MTDetail.title} {MTDetail.year}";
                        // UseShellExecute is needed for Process.Start to hand a URL to the
                        // system's default handler instead of trying to run it as an executable.
                        Process.Start(new ProcessStartInfo(App.GlobalVariable.ServerVariable.url_subscene_search + subSearchKeyWord) { UseShellExecute = true });
                        break;
                    case "GoogleSubtitle":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                        {
                            {"BorwserStart",null}
                        }));
                        // Same keyword scheme as the Subscene case with a file-type filter added.
                        // This gives "Foo season2 episode5 filetype:srt" for other box types and
                        // "Foo 2010+filetype:srt" for box_type 1.
                        string googleSubSearchKeyWord = MTDetail.box_type != 1 ? $"{MTDetail.title} season{Episode?.season} episode{Episode?.episode} filetype:srt" : $"{MTDetail.title} {MTDetail.year}+filetype:srt";
                        Process.Start(new ProcessStartInfo(App.GlobalVariable.ServerVariable.url_googleSubtitleSearch + googleSubSearchKeyWord) { UseShellExecute = true });
                        break;
                    case "UploadSubtitle":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                        {
                            {"PopSubtitle",false},
                        }));
                        // The popup is hidden before this dialog opens, and only .srt files can be
                        // picked. The dialog is owned by the window DialogOwnerHelper resolves,
                        // when there is one, and that window's Z order is restored afterwards
                        // whatever the result.
                        OpenFileDialog ofd = new OpenFileDialog { Title = "Select subtitle file.", Filter = "Subtitle File (*.srt)|*.srt" };
                        var ownerSub = DialogOwnerHelper.Resolve();
                        var srtResult = ownerSub != null ? ofd.ShowDialog(ownerSub) : ofd.ShowDialog();
                        DialogOwnerHelper.RestoreZOrder(ownerSub);
                        if (srtResult == true)
                        {
                            // A cancelled dialog publishes nothing. A chosen file becomes a
                            // LocalSubtitle item whose file_name is the part after the last
                            // backslash, e.g. C:\subs\a.srt gives a.srt. The item goes to
                            // SubtitleContentViewModel for the preview view and is not uploaded
                            // here.
                            var subtitleItem = new SubtitleItemModel()
                            {
                                Type = SubtitleType.LocalSubtitle,
                                file_path = ofd.FileName,
                                file_name = ofd.FileName.Split('\\').LastOrDefault()
                            };
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                            {
                                {"SubtitleSwitch",PrismManager.SubtitlePreviewView},
                                {"SubtitleItem",subtitleItem}
                            }));
                        }

                        break;
                    // The first click runs the search and builds the language groups; later clicks
                    // skip straight to showing the cached list. _isInitializingOpenSubtitle stays
                    // true until the groups are built. While it is set,
                    // LanguageSelectionChangedCommand and the delayed PropertyChanged handler both
                    // skip their searches.
                    case "OpenSubtitle":
                        // 关闭更多菜单
                        CollapseMoreMenuAfterClick();

                        // 已有OpenSubtitle数据时直接切换到离线字幕模式，否则第一次搜索OpenSubtitle
                        if (Subtitle.OpenSubtitle == null)
                        {
                            _isInitializingOpenSubtitle = true;
                            Subtitle.IsLoading = true;

                            var imdbId = GetImdbIdForOpenSubtitles();
                            // Without an imdb id nothing is searched. The case ends before the
                            // mode switch at its end, so the view stays on its current list.
                            if (string.IsNullOrEmpty(imdbId))
                            {
                                AppLogger.Debug("【OpenSubtitle】imdb_id为空，无法搜索字幕", "VideoSubtitleLstViewModel");
                                Subtitle.IsLoading = false;
                                break;
                            }

                            AppLogger.Debug($"【OpenSubtitle】开始搜索字幕", "VideoSubtitleLstViewModel");

                            // 获取当前应用语言对应的languages参数
                            var langCode = ResolveOpenSubtitleLanguageCode(GetCurrentLanguageCode());
                            AppLogger.Debug($"当前语言code: {langCode}", "VideoSubtitleLstViewModel");

                            // The resolved code is sent as both languages and
                            // translated_languages. For example, a stored setting of pt-PT becomes
                            // pt and id becomes in before the request.
                            var returnStr = await MbpInterface.Opensubtitles_searchAsync(imdbId, languages: langCode, translated_languages: langCode);
                            AppLogger.Debug($"【OpenSubtitle】收到API返回数据", "VideoSubtitleLstViewModel");
                            AppLogger.Debug($"返回数据长度: {returnStr?.Length ?? 0}", "VideoSubtitleLstViewModel");

                            OpenSubtitleModel? openSubtitle =
                                IFHandle.Analyze<OpenSubtitleModel>(returnStr, out CodeMsgModel codeMsg);
                            AppLogger.Debug(
                                openSubtitle != null
                                    ? $"【OpenSubtitle】解析成功，找到 {openSubtitle?.list?.Count} 个字幕"
                                    : $"【OpenSubtitle】解析失败，code: {codeMsg?.code}, msg: {codeMsg?.msg ?? "null"}",
                                "VideoSubtitleLstViewModel");

                            // On a parse failure Subtitle.OpenSubtitle stays null and no groups
                            // are built; the mode switch after this block still runs.
                            if (openSubtitle != null)
                            {
                                List<SubtitleLangItemModel> subtitleLanguages = new();

                                // 构建语言列表：当前语言（选中）+ 常用语言 + More
                                var allLanguages = GetCurrentOpenSubtitlesLanguages();

                                // Only the group whose resolved code equals the searched code gets
                                // the results, which are narrowed to that language by overwriting
                                // openSubtitle.list. Every other group starts empty and is filled
                                // by HandleLanguageSelection when chosen. For example, with code
                                // en the English group is filled and selected, while French,
                                // German and the rest stay empty.
                                foreach (var lang in allLanguages)
                                {
                                    List<SubtitleItemModel> subtitlesItems = new();

                                    // 解析当前语言的字幕
                                    var resolvedLangCode = ResolveOpenSubtitleLanguageCode(lang.Value);
                                    if (resolvedLangCode.Equals(langCode, StringComparison.OrdinalIgnoreCase))
                                    {
                                        openSubtitle.list = openSubtitle.list.Where(x =>
                                            x.language.Equals(langCode, StringComparison.OrdinalIgnoreCase)).ToList();
                                        subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);
                                    }

                                    // IsSelected is set in the initializer, before
                                    // SubscribeOpenSubtitleLanguageSelection attaches its handler,
                                    // so this initial selection raises no handled change.
                                    var subtitleLang = new SubtitleLangItemModel()
                                    {
                                        language = lang.Key,
                                        subtitles = new ObservableCollection<SubtitleItemModel>(subtitlesItems),
                                        IsSelected = resolvedLangCode.Equals(langCode, StringComparison.OrdinalIgnoreCase), // 只有当前语言选中
                                    };
                                    // 必须订阅在添加到列表之前,确保能捕获到IsSelected变化
                                    SubscribeOpenSubtitleLanguageSelection(subtitleLang);
                                    subtitleLanguages.Add(subtitleLang);

                                }

                                // 添加"More"选项
                                var moreLang = new SubtitleLangItemModel()
                                {
                                    language = "More",
                                    subtitles = new ObservableCollection<SubtitleItemModel>(),
                                    IsSelected = false, // More永不选中
                                };
                                // "More" is appended last with no subtitles and is never
                                // preselected. HandleLanguageSelection only moves the selection to
                                // it and runs no search for it.
                                SubscribeOpenSubtitleLanguageSelection(moreLang);
                                subtitleLanguages.Add(moreLang);

                                // 使用OpenSubtitle专属字段,避免覆盖线上/本地字幕列表
                                Subtitle.OpenSubtitle = new SubtitleLstModel()
                                {
                                    list = new ObservableCollection<SubtitleLangItemModel>(subtitleLanguages)
                                };
                            }

                            Subtitle.IsLoading = false;
                            _isInitializingOpenSubtitle = false; // 初始化完成
                        }

                        // 设置显示的字幕列表
                        Subtitle.SubtitleLst = Subtitle.OpenSubtitle;
                        Subtitle.IsOpenSubtitle = true;

                        // 菜单关闭后再按当前语言补选
                        var preferredLangCode = GetCurrentLanguageCode();
                        // Queued at Loaded priority on the dispatcher, so it runs after pending
                        // layout work for the newly shown list. The preferred code is read now,
                        // before queuing. The callback then makes sure one group other than More
                        // is selected and loads that group if it is empty.
                        _ = Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            EnsureDefaultOpenSubtitleLanguageSelected(preferredLangCode);
                        }, System.Windows.Threading.DispatcherPriority.Loaded);
                        break;
                }
            });

            this.SubtitleItemLikeCommand = new DelegateCommand<object>(async (object p) =>
            {
                if (p is SubtitleItemModel subtitleItem)
                {
                    Subtitle.IsLoading = true;
                    // Toggles the vote locally before the request: a status of 0 becomes 1 and any
                    // other value becomes 0. The new value is sent to the server along with
                    // box_type and sid. Totals are copied from the reply only if it parses; the
                    // local status keeps its new value either way.
                    subtitleItem.support_status = subtitleItem.support_status == 0 ? 1 : 0;
                    var model = IFHandle.Analyze<SubtitleItemModel>(await MbpInterface.MovieTV_srt_oppositionAsync(MTDetail.box_type, subtitleItem.sid, subtitleItem.support_status), out _);
                    if (model != null)
                    {
                        subtitleItem.support_total = model.support_total;
                        subtitleItem.opposition_total = model.opposition_total;
                    }

                    Subtitle.IsLoading = false;
                }
            });

            this.SubtitleItemUnLikeCommand = new DelegateCommand<object>(async (object p) =>
            {
                if (p is SubtitleItemModel subtitleItem)
                {
                    Subtitle.IsLoading = true;
                    // Same flow as the like command, but the toggle goes from 0 to 2 and from
                    // anything else to 0. For example, a status of 1 becomes 0 rather than 2.
                    subtitleItem.support_status = subtitleItem.support_status == 0 ? 2 : 0;
                    var model = IFHandle.Analyze<SubtitleItemModel>(await MbpInterface.MovieTV_srt_oppositionAsync(MTDetail.box_type, subtitleItem.sid, subtitleItem.support_status), out _);
                    if (model != null)
                    {
                        subtitleItem.support_total = model.support_total;
                        subtitleItem.opposition_total = model.opposition_total;
                    }

                    Subtitle.IsLoading = false;
                }
            });

            this.SubtitleItemPreviewCommand = new DelegateCommand<object>((object p) =>
            {
                // Both preview commands hide the popup first and then switch
                // SubtitleContentViewModel to the vote view with the item. The list selection is
                // left unchanged.
                if (p is SubtitleItemModel subtitleItem)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                    {
                        {"PopSubtitle",false},
                    }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                    {
                        {"SubtitleSwitch", PrismManager.SubtitleVoteView},
                        {"SubtitleItem", subtitleItem}
                    }));
                }
            });
            this.SubtitleItemOrgPreviewCommand = new DelegateCommand<object>((object p) =>
            {
                if (p is SubtitleItemModel subtitleItem)
                {
                    SubtitleItemModel? orgSubtitle = subtitleItem.org_subtitle;
                    if (orgSubtitle != null)
                    {
                        // Forces Type to Subtitle on the shared org_subtitle object itself before
                        // previewing it. Nothing happens when the item has no original.
                        orgSubtitle.Type = SubtitleType.Subtitle;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                        {
                            {"PopSubtitle",false},
                        }));
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                        {
                            {"SubtitleSwitch", PrismManager.SubtitleVoteView},
                            {"SubtitleItem", orgSubtitle}
                        }));
                    }
                }
            });
            // Publishes PopSubtitle true so PlayerView keeps the subtitle popup visible. The same
            // message is sent whenever an OpenSubtitles language is handled.
            this.KeepPopupOpenCommand = new DelegateCommand<object>((object p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                {
                    {"PopSubtitle",true},
                }));
            });
            // 处理语言选择变化
            this.LanguageSelectionChangedCommand = new DelegateCommand<object>(async (object p) =>
            {
                AppLogger.Debug($"【LanguageSelectionChanged】收到选择变化事件，参数类型: {p?.GetType().Name ?? "null"}", "VideoSubtitleLstViewModel");
                AppLogger.Debug($"【LanguageSelectionChanged】_isInitializingOpenSubtitle: {_isInitializingOpenSubtitle}, IsOpenSubtitle: {Subtitle.IsOpenSubtitle}", "VideoSubtitleLstViewModel");

                if (p == null)
                {
                    AppLogger.Debug("【LanguageSelectionChanged】参数为null，跳过处理", "VideoSubtitleLstViewModel");
                    return;
                }

                // Selections are ignored while the first OpenSubtitles list is being built and
                // whenever the online list is showing. So selection changes in the online list
                // never start an OpenSubtitles search.
                if (_isInitializingOpenSubtitle || !Subtitle.IsOpenSubtitle)
                {
                    AppLogger.Debug("【LanguageSelectionChanged】跳过处理（初始化中或非OpenSubtitle模式）", "VideoSubtitleLstViewModel");
                    return;
                }

                if (p is SubtitleLangItemModel langItem)
                {
                    AppLogger.Debug($"【LanguageSelectionChanged】选中的语言: {langItem.language}, IsSelected: {langItem.IsSelected}, _lastSelectedLanguage: {_lastSelectedLanguage?.language ?? "null"}", "VideoSubtitleLstViewModel");

                    // _lastSelectedLanguage is shared with the PropertyChanged handler and
                    // EnsureDefaultOpenSubtitleLanguageSelected. Whichever path handles a group
                    // first records it, and the others skip that group.
                    if (_lastSelectedLanguage == langItem && langItem.IsSelected)
                    {
                        AppLogger.Debug("【LanguageSelectionChanged】跳过处理（同一个语言，已处理过）", "VideoSubtitleLstViewModel");
                        return;
                    }

                    if (langItem.IsSelected)
                    {
                        // After a 50 ms pause the state is read again. If the group was
                        // deselected, or the view switched back to the online list in the
                        // meantime, the search is cancelled.
                        await Task.Delay(50);

                        if (!Subtitle.IsOpenSubtitle || !langItem.IsSelected)
                        {
                            AppLogger.Debug("【LanguageSelectionChanged】状态已变化，取消处理", "VideoSubtitleLstViewModel");
                            return;
                        }

                        // Recorded before the search starts. The PropertyChanged handler's 150 ms
                        // delayed check runs later, sees this group as handled and does not search
                        // a second time.
                        _lastSelectedLanguage = langItem;
                        AppLogger.Debug($"【LanguageSelectionChanged】准备处理语言选择: {langItem.language}", "VideoSubtitleLstViewModel");
                        HandleLanguageSelection(langItem);
                    }
                    else
                    {
                        AppLogger.Debug($"【LanguageSelectionChanged】跳过处理（IsSelected为false）", "VideoSubtitleLstViewModel");
                    }
                }
                else
                {
                    AppLogger.Debug($"【LanguageSelectionChanged】参数不是SubtitleLangItemModel类型: {p.GetType().Name}", "VideoSubtitleLstViewModel");
                }
            });
            this.ListViewItemMouseDownCommand = new DelegateCommand<object>((object p) =>
            {
                // While the More panel is open, clicks on list items are ignored. The parameter
                // can be a subtitle item, a language group or a name/code pair from the full
                // language list, and each is handled below.
                if (Subtitle.IsMore)
                {
                    return;
                }
                if (p is SubtitleItemModel subtitleItem)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                    {
                        {"PopSubtitle",false},
                    }));

                    if (subtitleItem.Type == SubtitleType.Subtitle)//正常字幕
                    {
                        // Clicking the already selected online subtitle turns it off. The
                        // displayed content is switched off and the server is sent the "del"
                        // action for this title, season and episode, with 0 when there is no
                        // episode.
                        if (subtitleItem.IsSelected)//已选取此字幕
                        {
                            subtitleItem.IsSelected = false;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                            {
                                {"SubtitleSwitch",null}
                            }));

                            _ = MbpInterface.MovieTV_srt_selectAsync(MTDetail.box_type, MTDetail.id, subtitleItem.sid, Episode?.season ?? 0, Episode?.episode ?? 0, "del");
                            return;
                        }
                        else//未选取此字幕
                        {
                            // Nothing is loaded or reported when OnlineSubtitle is null. Otherwise
                            // this item alone is marked selected across every group, and its file
                            // is downloaded from file_path and published with the parsed SRT. The
                            // selection is reported to the server without waiting for the
                            // download.
                            if (Subtitle.OnlineSubtitle != null)
                            {
                                foreach (var lang in Subtitle.OnlineSubtitle.list)
                                {
                                    foreach (var sub in lang.subtitles)
                                    {
                                        sub.IsSelected = sub == subtitleItem;
                                    }
                                }
                                // The continuation runs once the download completes and publishes
                                // from that thread. It is not awaited, so the command returns at
                                // once.
                                IFHandle.ApiGetRequestAsync(subtitleItem.file_path).ContinueWith(t =>
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                                    {
                                        {"Item",subtitleItem},
                                        {"ContentText",t.Result},
                                        {"Content", SubtitleOperation.ParseSrt(t.Result)}
                                    }));
                                });

                                _ = MbpInterface.MovieTV_srt_selectAsync(MTDetail.box_type, MTDetail.id, subtitleItem.sid, Episode?.season ?? 0, Episode?.episode ?? 0, "");
                            }
                        }
                    }

                    else if (subtitleItem.Type == SubtitleType.OpenSubtitle)
                    {
                        // OpenSubtitles entries are not selected on click; they open the preview
                        // view. Upload and selection happen in OnMessageReceived when a
                        // SubtitleItem message of this type arrives.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                        {
                            {"SubtitleSwitch", PrismManager.SubtitlePreviewView},
                            {"SubtitleItem",subtitleItem}
                        }));
                    }

                    else if (subtitleItem.Type == SubtitleType.LocalSubtitle)
                    {
                        // Local files follow the same on/off toggle as online subtitles but read
                        // the file from disk and tell the server nothing. Selecting still marks
                        // entries only inside the online list, and nothing happens when that list
                        // is null.
                        if (subtitleItem.IsSelected)//已选取此字幕
                        {
                            subtitleItem.IsSelected = false;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                            {
                                {"SubtitleSwitch",null}
                            }));
                        }
                        else
                        {
                            if (Subtitle.OnlineSubtitle != null)
                            {
                                foreach (var lang in Subtitle.OnlineSubtitle.list)
                                {
                                    foreach (var sub in lang.subtitles)
                                    {
                                        sub.IsSelected = sub == subtitleItem;
                                    }
                                }
                                try
                                {
                                    File.ReadAllTextAsync(subtitleItem.file_path).ContinueWith(t =>
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                                        {
                                            {"Item",subtitleItem},
                                            {"ContentText",t.Result},
                                            {"Content", SubtitleOperation.ParseSrt(t.Result)}
                                        }));
                                    });
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                else if (p is SubtitleLangItemModel langItem)
                {
                    HandleLanguageSelection(langItem);
                }
                else if (p is KeyValuePair<string, string> country)
                {
                    // More is ignored here. A language whose code is not one of the common ones
                    // starts a fresh search, and a common one selects its existing group. The code
                    // comparison uses the raw value: pt-PT matches Portuguese, while pt does not
                    // and triggers a fresh search.
                    if (country.Key.Equals("More", StringComparison.OrdinalIgnoreCase))
                    {
                        // 是"More"，菜单保持打开
                    }
                    else
                    {
                        if (!_normalLanguages.Any(n => n.Value.Equals(country.Value, StringComparison.OrdinalIgnoreCase)))
                        {
                            // 选了非常规语言，重新搜索
                            AppLogger.Debug($"【OpenSubtitle-右侧语言选择】选择语言: {country.Key} ({country.Value})", "VideoSubtitleLstViewModel");
                            _ = ReloadOpenSubtitlesWithLanguage(country);
                        }
                        else
                        {
                            // 选了常规语言,切换选中状态
                            var selectedLang = Subtitle.OpenSubtitle?.list.FirstOrDefault(x => x.language.Equals(country.Key, StringComparison.OrdinalIgnoreCase));
                            if (selectedLang != null)
                            {
                                // The group is marked selected and searched at once instead of
                                // waiting for the PropertyChanged handler's delayed path.
                                selectedLang.IsSelected = true;
                                // 触发字幕加载
                                HandleLanguageSelection(selectedLang);
                            }
                        }
                    }
                }
            });
            this.ScrollChangedCommand = new DelegateCommand<object>((object p) =>
            {
                // Paging applies only in OpenSubtitles mode, with no request in flight, and when
                // UIHelper reports the viewer at its bottom or not yet full. The ScrollViewer's
                // DataContext is the language group being scrolled, and paging for it stops once
                // its IsLastPage is set.
                if (Subtitle.IsOpenSubtitle && !Subtitle.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    if (p is ScrollChangedEventArgs args)
                    {
                        if (args.OriginalSource is ScrollViewer scrollViewer)
                        {
                            if ((scrollViewer.DataContext is SubtitleLangItemModel lang) && !lang.IsLastPage)
                            {
                                // IsLoading also serves as the paging lock. It is set before the
                                // request and cleared in the continuation, so further scroll
                                // events are ignored until the page arrives.
                                Subtitle.IsLoading = true;

                                // 调用OpenSubtitles API加载下一页
                                var imdbId = GetImdbIdForOpenSubtitles();
                                if (string.IsNullOrEmpty(imdbId))
                                {
                                    AppLogger.Debug("【OpenSubtitle-分页加载】imdb_id为空，无法搜索字幕", "VideoSubtitleLstViewModel");
                                    Subtitle.IsLoading = false;
                                    return;
                                }

                                var currentLangCode = GetLanguageCodeFromLanguageName(lang.language);
                                // IndexPage is incremented only by the ++ inside this log call's
                                // argument, and the request below reads lang.IndexPage after it.
                                // For example, 1 becomes 2 and page 2 is requested. Moving or
                                // removing this line changes which page is fetched.
                                AppLogger.Debug($"【OpenSubtitle-分页加载】开始加载第 {++lang.IndexPage} 页，语言: {lang.language} (code: {currentLangCode})", "VideoSubtitleLstViewModel");

                                // Sends an empty second argument and the page number, with the
                                // group's code as both languages and translated_languages, and
                                // continues without awaiting.
                                _ = MbpInterface.Opensubtitles_searchAsync(imdbId, "", (int)lang.IndexPage, currentLangCode, currentLangCode).ContinueWith(t =>
                                {
                                    AppLogger.Debug($"【OpenSubtitle-分页加载】收到API返回数据，长度: {t.Result?.Length ?? 0}", "VideoSubtitleLstViewModel");

                                    // 解析返回的JSON
                                    OpenSubtitleModel? openSubtitle =
       IFHandle.Analyze<OpenSubtitleModel>(t.Result, out CodeMsgModel codeMsg);
                                    if (openSubtitle != null)
                                    {
                                        AppLogger.Debug($"【OpenSubtitle-分页加载】解析成功，找到 {openSubtitle?.list?.Count} 个字幕", "VideoSubtitleLstViewModel");
                                        List<SubtitleItemModel> subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);
                                        // A non-empty page is appended on the UI thread; an empty
                                        // one marks the group's last page, so later scrolls stop
                                        // requesting. A parse failure marks nothing, and because
                                        // IndexPage was already advanced, the next scroll asks for
                                        // the following page.
                                        if (subtitlesItems.Count > 0)
                                        {
                                            App.Current.Dispatcher.Invoke(() =>
                                            {
                                                lang.subtitles.AddRange(subtitlesItems);
                                            });
                                        }
                                        else
                                        {
                                            lang.IsLastPage = true; // 没有更多数据
                                            AppLogger.Debug("【OpenSubtitle-分页加载】没有更多数据，标记为最后一页", "VideoSubtitleLstViewModel");
                                        }
                                    }
                                    else
                                    {
                                        AppLogger.Debug($"【OpenSubtitle-分页加载】解析失败，code: {codeMsg?.code}, msg: {codeMsg?.msg ?? "null"}", "VideoSubtitleLstViewModel");
                                    }

                                    Subtitle.IsLoading = false;
                                });
                            }
                        }
                    }
                }
            });
        }

        #endregion
        #region 字段和属性

        public Prism.Commands.DelegateCommand<object> UnloadedCommand { get; set; }
        public Prism.Commands.DelegateCommand<object> SubtitleOperationCommand { get; set; }
        public Prism.Commands.DelegateCommand<object> SubtitleItemLikeCommand { get; set; }
        public Prism.Commands.DelegateCommand<object> SubtitleItemUnLikeCommand { get; set; }
        public Prism.Commands.DelegateCommand<object> SubtitleItemPreviewCommand { get; set; }
        public Prism.Commands.DelegateCommand<object> SubtitleItemOrgPreviewCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
        public DelegateCommand<object> LanguageSelectionChangedCommand { get; set; }
        public DelegateCommand<object> KeepPopupOpenCommand { get; set; }
        public DelegateCommand<object> ScrollChangedCommand { get; set; }

        // 语言选择状态管理
        private bool _isInitializingOpenSubtitle = false;
        /// <summary>
        /// Remembers which OpenSubtitles group was last handled, so the command, the
        /// PropertyChanged handler and the default-selection step do not search the same group
        /// twice. ResetToOnlineSubtitleUi clears it.
        /// </summary>
        private SubtitleLangItemModel? _lastSelectedLanguage;

        // 翻译/上传字幕：优先选中此 sid（用于线上列表加载后锁定）
        private SubtitleItemModel? _pendingTranslatedItem;

        /// <summary>
        /// MTDetail and Episode together give the title, season and episode that server calls use
        /// and that CapturePlaybackTarget snapshots. They are replaced from the playback-change
        /// message in OnMessageReceived.
        /// </summary>
        private MTDetailModel _mTDetail;
        public MTDetailModel MTDetail
        {
            get { return _mTDetail; }
            set { SetProperty(ref _mTDetail, value); }
        }

        private EpisodeItem _episode;
        public EpisodeItem Episode
        {
            get { return _episode; }
            set { SetProperty(ref _episode, value); }
        }

        public QualityItemModel VideoInfo
        {
            get { return _videoInfo; }
            set { SetProperty(ref _videoInfo, value); }
        }

        public SubtitleModel Subtitle
        {
            // Created on first read, so the getter never returns null. Assigning null through the
            // setter is replaced by a new model on the next read.
            get { return _subtitle ?? (_subtitle = new SubtitleModel()); }
            set { SetProperty(ref _subtitle, value); }
        }

        /// <summary>
        /// SettingConstant.CountryIndexSubtitle indexes into this list in its given order. Each Key
        /// is a display language name and each Value a language code, and several methods below map
        /// names to codes through it.
        /// </summary>
        public List<KeyValuePair<string, string>> Country { get; set; } = App.GlobalVariable.SettingConstant.Country;

        // 常规语言列表（显示名称, 语言代码）
        private readonly List<KeyValuePair<string, string>> _normalLanguages = new()
        {
            new KeyValuePair<string, string>("English", "en"),
            new KeyValuePair<string, string>("French", "fr"),
            new KeyValuePair<string, string>("German", "de"),
            new KeyValuePair<string, string>("Italian", "it"),
            new KeyValuePair<string, string>("Spanish", "es"),
            new KeyValuePair<string, string>("Arabic", "ar"),
            new KeyValuePair<string, string>("Turkish", "tr"),
            new KeyValuePair<string, string>("Russian", "ru"),
            new KeyValuePair<string, string>("Thai", "th"),
            new KeyValuePair<string, string>("Indonesian", "in"),
            new KeyValuePair<string, string>("Chinese (Simplified)", "zh-CN"),
            new KeyValuePair<string, string>("Portuguese", "pt-PT"),
            new KeyValuePair<string, string>("Hindi", "hi"),
            new KeyValuePair<string, string>("Japanese", "ja"),
            new KeyValuePair<string, string>("Korean", "ko"),
        };

        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        public QualityItemModel _videoInfo;
        private SubtitleModel? _subtitle;
        #endregion

        #region 翻译字幕选择

        /// <summary>
        /// Puts a freshly translated subtitle into the local list at once, before the server
        /// reload. The host is the online list, else the displayed list, else a new empty one. The
        /// item goes into the "My Subtitle" group and, when its language is something else, into
        /// that language's group too. For example, an English translation goes to the top of both
        /// groups; if neither existed, English is created second at index 0 and so sits above My
        /// Subtitle.
        /// </summary>
        private void ApplyTranslatedSubtitleToLocalList(SubtitleItemModel translated)
        {
            var list = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst ?? new SubtitleLstModel
            {
                list = new ObservableCollection<SubtitleLangItemModel>()
            };
            list.list ??= new ObservableCollection<SubtitleLangItemModel>();

            InsertIntoLanguageGroup(list, translated, "My Subtitle");
            if (!string.IsNullOrWhiteSpace(translated.language) &&
                !string.Equals(translated.language, "My Subtitle", StringComparison.OrdinalIgnoreCase))
            {
                InsertIntoLanguageGroup(list, translated, translated.language!);
            }

            // Storing the host as OnlineSubtitle and rebinding makes the displayed list refer to a
            // fresh collection of the same groups. MarkSubtitleSelected then highlights the new
            // entry.
            Subtitle.OnlineSubtitle = list;
            RebindSubtitleList();
            MarkSubtitleSelected(translated);
        }

        /// <summary>
        /// Same insertion as ApplyTranslatedSubtitleToLocalList, but without selecting. It returns
        /// the list's entry with the same sid, or the argument itself when the sid is not positive
        /// or no such entry exists, so callers work on the object the list actually holds.
        /// </summary>
        private SubtitleItemModel InsertTranslatedSubtitle(SubtitleItemModel subtitle)
        {
            var list = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst ?? new SubtitleLstModel
            {
                list = new ObservableCollection<SubtitleLangItemModel>()
            };
            list.list ??= new ObservableCollection<SubtitleLangItemModel>();

            InsertIntoLanguageGroup(list, subtitle, "My Subtitle");
            if (!string.IsNullOrWhiteSpace(subtitle.language) &&
                !string.Equals(subtitle.language, "My Subtitle", StringComparison.OrdinalIgnoreCase))
            {
                InsertIntoLanguageGroup(list, subtitle, subtitle.language!);
            }

            Subtitle.OnlineSubtitle = list;
            RebindSubtitleList();
            return FindSubtitleInOnlineList(subtitle.sid) ?? subtitle;
        }

        /// <summary>
        /// Adds a subtitle to the group named language, compared ignoring case, and creates the
        /// group at the top of the list when it is missing. An entry counts as present by sid when
        /// the sid is positive, otherwise by reference or by a matching non-blank file_path.
        /// SubtitleTranslateRules decides from that whether to insert. When nothing is inserted and
        /// the sid is positive, the first entry with that sid gets the original subtitle if it has
        /// none.
        /// </summary>
        private static void InsertIntoLanguageGroup(SubtitleLstModel host, SubtitleItemModel subtitle, string language)
        {
            host.list ??= new ObservableCollection<SubtitleLangItemModel>();

            var group = host.list.FirstOrDefault(x =>
                string.Equals(x.language, language, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                group = new SubtitleLangItemModel
                {
                    language = language,
                    subtitles = new ObservableCollection<SubtitleItemModel>()
                };
                host.list.Insert(0, group);
            }

            group.subtitles ??= new ObservableCollection<SubtitleItemModel>();
            var exists = group.subtitles.Any(x =>
                subtitle.sid > 0 ? x.sid == subtitle.sid : (ReferenceEquals(x, subtitle) || (!string.IsNullOrWhiteSpace(subtitle.file_path) && string.Equals(x.file_path, subtitle.file_path, StringComparison.OrdinalIgnoreCase))));
            if (SubtitleTranslateRules.ShouldInsertTranslatedSubtitle(exists))
            {
                group.subtitles.Insert(0, subtitle);
            }
            else if (subtitle.sid > 0)
            {
                var existing = group.subtitles.FirstOrDefault(x => x.sid == subtitle.sid);
                if (existing != null && existing.org_subtitle == null && subtitle.org_subtitle != null)
                {
                    existing.org_subtitle = subtitle.org_subtitle;
                }
            }
        }

        /// <summary>
        /// Marks the selected subtitle everywhere it appears, matching by sid or reference because
        /// a reload may have replaced the objects. The first pass selects every group that contains
        /// it. The second narrows the group selection to one: the group named by the subtitle's
        /// language if it holds that sid, else "My Subtitle". For example, an English translation
        /// listed in both groups ends with only English selected.
        /// </summary>
        private void MarkSubtitleSelected(SubtitleItemModel selected)
        {
            if (Subtitle.OnlineSubtitle?.list == null)
            {
                return;
            }

            foreach (var lang in Subtitle.OnlineSubtitle.list)
            {
                lang.IsSelected = lang.subtitles?.Any(x => x.sid == selected.sid || ReferenceEquals(x, selected)) == true;
                if (lang.subtitles != null)
                {
                    foreach (var sub in lang.subtitles)
                    {
                        sub.IsSelected = sub.sid == selected.sid || ReferenceEquals(sub, selected);
                    }
                }
            }

            // 优先选中字幕所属语言分组，其次「我的字幕」分组
            SubtitleLangItemModel? lite = null;
            if (!string.IsNullOrWhiteSpace(selected.language))
            {
                lite = Subtitle.OnlineSubtitle.list.FirstOrDefault(x =>
                    string.Equals(x.language, selected.language, StringComparison.OrdinalIgnoreCase) &&
                    x.subtitles?.Any(y => y.sid == selected.sid) == true);
            }

            lite ??= Subtitle.OnlineSubtitle.list.FirstOrDefault(x =>
                string.Equals(x.language, "My Subtitle", StringComparison.OrdinalIgnoreCase) &&
                x.subtitles?.Any(y => y.sid == selected.sid) == true);

            // When neither group is found, the group flags set by the first pass are left as they
            // are.
            if (lite != null)
            {
                foreach (var langItem in Subtitle.OnlineSubtitle.list)
                {
                    langItem.IsSelected = ReferenceEquals(langItem, lite);
                }
            }
        }

        /// <summary>
        /// Rebuilds the list wrapper around a new ObservableCollection of the same group objects,
        /// copying the server's select entry. The wrapper is assigned to both OnlineSubtitle and
        /// SubtitleLst, so bindings on either property receive a new object. Raising
        /// PropertyChanged for Subtitle makes bindings on the whole model re-read it. Nothing
        /// happens when there is no list with groups.
        /// </summary>
        private void RebindSubtitleList()
        {
            var source = Subtitle.OnlineSubtitle ?? Subtitle.SubtitleLst;
            if (source?.list == null)
            {
                return;
            }

            var rebind = new SubtitleLstModel
            {
                @select = source.@select,
                list = new ObservableCollection<SubtitleLangItemModel>(source.list)
            };

            Subtitle.OnlineSubtitle = rebind;
            // SubtitleLst is cleared first when it already refers to rebind, so the assignment
            // after it always stores a value different from the one held.
            if (ReferenceEquals(Subtitle.SubtitleLst, rebind))
            {
                Subtitle.SubtitleLst = null;
            }
            Subtitle.SubtitleLst = rebind;
            RaisePropertyChanged(nameof(Subtitle));
        }
        /// <summary>
        /// Background priority is below input and render priority on the WPF dispatcher, so the
        /// More panel collapses after the click's already queued handling has run.
        /// </summary>
        private void CollapseMoreMenuAfterClick()
        {
            // 等菜单点击处理完成后，再折叠 More
            Application.Current.Dispatcher.BeginInvoke(
                () => Subtitle.IsMore = false,
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns the menu to the online list: it leaves OpenSubtitles mode and the More panel,
        /// forgets the last handled language and resets the initialization flag. With
        /// clearOpenSubtitleCache set, the next OpenSubtitle click searches again. When there is no
        /// online list, SubtitleLst keeps whatever it held.
        /// </summary>
        private void ResetToOnlineSubtitleUi(bool clearOpenSubtitleCache)
        {
            Subtitle.IsMore = false;
            Subtitle.IsOpenSubtitle = false;
            _isInitializingOpenSubtitle = false;
            _lastSelectedLanguage = null;
            if (clearOpenSubtitleCache)
            {
                Subtitle.OpenSubtitle = null;
            }
            if (Subtitle.OnlineSubtitle != null)
            {
                Subtitle.SubtitleLst = Subtitle.OnlineSubtitle;
            }
        }

        /// <summary>
        /// Identity test used when merging lists: reference first, then sid when both sids are
        /// positive, otherwise a case-insensitive match of a non-blank file_path. For example, sid
        /// 12 against an item with sid 0 and the same path compares paths and matches. Sids 12 and
        /// 13 do not match even with the same path.
        /// </summary>
        private static bool IsSameSubtitleItem(SubtitleItemModel? a, SubtitleItemModel? b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a.sid > 0 && b.sid > 0)
            {
                return a.sid == b.sid;
            }
            return !string.IsNullOrWhiteSpace(a.file_path) &&
                   string.Equals(a.file_path, b.file_path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>收集当前活动实例中已知的字幕（按 sid 去重）</summary>
        internal static List<SubtitleItemModel> GetKnownSubtitlesSnapshot()
        {
            // Returns the subtitles known to the active instance: the pending item first, then
            // every entry of the online list, or of the displayed list when there is no online
            // one. Entries with a positive sid appear once and the first occurrence wins, so the
            // pending item takes precedence over its list copy. Entries without a positive sid are
            // all kept, and with no active instance the result is empty.
            lock (ActiveLock)
            {
                var vm = _activeInstance;
                if (vm == null)
                {
                    return new List<SubtitleItemModel>();
                }

                var result = new List<SubtitleItemModel>();
                var seen = new HashSet<int>();
                void Collect(SubtitleItemModel? item)
                {
                    if (item == null)
                    {
                        return;
                    }
                    if (item.sid > 0 && !seen.Add(item.sid))
                    {
                        return;
                    }
                    result.Add(item);
                }

                Collect(vm._pendingTranslatedItem);

                var list = vm.Subtitle?.OnlineSubtitle ?? vm.Subtitle?.SubtitleLst;
                if (list?.list == null)
                {
                    return result;
                }

                foreach (var lang in list.list)
                {
                    if (lang.subtitles == null)
                    {
                        continue;
                    }
                    foreach (var item in lang.subtitles)
                    {
                        Collect(item);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Searches the online groups in order and returns the first entry with the sid. For a
        /// subtitle listed in both My Subtitle and a language group, that is the copy in whichever
        /// group comes first. A sid of 0 or less never matches.
        /// </summary>
        private SubtitleItemModel? FindSubtitleInOnlineList(int sid)
        {
            if (Subtitle.OnlineSubtitle?.list == null || sid <= 0)
            {
                return null;
            }

            foreach (var lang in Subtitle.OnlineSubtitle.list)
            {
                var item = lang.subtitles?.FirstOrDefault(x => x.sid == sid);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// 选中翻译字幕：先更新 UI，再后台拉取服务端列表
        /// </summary>
        private async Task SelectTranslatedSubtitleAsync(SubtitleItemModel translated)
        {
            // Shows a finished translation immediately and reconciles with the server afterwards.
            // The item is retyped as an online Subtitle and stored as the pending item, so
            // ReloadOnlineSubtitlesAsync keeps it in the list and prefers it even before the
            // server returns it. The select report is fire-and-forget and is sent only for a
            // positive sid.
            if (MTDetail == null || translated == null)
            {
                return;
            }

            try
            {
                // The original is read before any list work. The background step later copies it
                // onto whichever object the reloaded list holds.
                var org = translated.org_subtitle;
                translated.Type = SubtitleType.Subtitle;
                _pendingTranslatedItem = translated;

                // 后台上报选中接口（不影响 UI 先渲染）
                if (translated.sid > 0)
                {
                    _ = MbpInterface.MovieTV_srt_selectAsync(
                        MTDetail.box_type,
                        MTDetail.id,
                        translated.sid,
                        Episode?.season ?? 0,
                        Episode?.episode ?? 0,
                        "");
                }

                // The local insert and both messages run on the UI thread and are awaited. So the
                // player has the translated Item and the popup stays open before the background
                // reload begins.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Subtitle.IsOpenSubtitle = false;
                    ApplyTranslatedSubtitleToLocalList(translated);

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            {"Item", translated}
                        }));

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.PlayerView,
                        new Dictionary<string, object>
                        {
                            {"PopSubtitle", true}
                        }));
                });

                // Not awaited; that method logs its own failures and falls back to a local insert.
                _ = ReloadTranslatedSubtitleInBackgroundAsync(translated, org);
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, "SelectTranslatedSubtitleAsync 失败", "VideoSubtitleLstViewModel");
            }
        }

        /// <summary>
        /// 确定外部字幕的上传文件路径：优先已转码的临时文件，其次已下载的 OpenSubtitle 文件，最后原路径
        /// </summary>
        private static string ResolveExternalUploadPath(SubtitleItemModel item)
        {
            // Picks the file to upload in this order: an existing upload_file_path, then the
            // cached file named by srt_name in the subtitle temp directory, then, for
            // OpenSubtitles items, the copy under RoamingPath\Subtitle by file_name, and finally
            // file_path. Only the file-name part of srt_name is used, so dir\x.srt is looked up as
            // x.srt in the cache directory.
            if (!string.IsNullOrWhiteSpace(item.upload_file_path) && File.Exists(item.upload_file_path))
            {
                return item.upload_file_path;
            }

            if (!string.IsNullOrWhiteSpace(item.srt_name))
            {
                var cachePath = Path.Combine(FileHelper.SubtitleTmpCacheDir, Path.GetFileName(item.srt_name));
                if (File.Exists(cachePath))
                {
                    return cachePath;
                }
            }

            if (item.Type == SubtitleType.OpenSubtitle)
            {
                var downloadedPath = Path.Combine(App.GlobalVariable.RoamingPath, "Subtitle", item.file_name ?? "");
                if (File.Exists(downloadedPath))
                {
                    return downloadedPath;
                }
            }

            return item.file_path;
        }

        /// <summary>
        /// 上传外部字幕：先 md5_check，750「md5 不可用」时再 upload，成功后 select + 刷新列表
        /// </summary>
        private async Task UploadAndSelectExternalSubtitleAsync(SubtitleItemModel sourceItem, string filePath, bool isOpenSubtitle)
        {
            // Uploads an external subtitle only when needed and then selects it. The file is first
            // converted to the cached upload form and its MD5 is checked with the server. An
            // upload runs when the check reports the hash absent or gives no usable srt_info; a
            // known hash reuses the server's record. Anything other than a positive sid stops
            // before selection. IsLoading covers the whole run and is cleared in finally.
            if (MTDetail == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                AppLogger.Debug($"【UploadAndSelect】跳过：路径无效 {filePath}", "VideoSubtitleLstViewModel");
                return;
            }

            try
            {
                Subtitle.IsLoading = true;
                filePath = await EnsureConvertedUploadPathAsync(sourceItem, filePath);

                // 取消线上选中（upload 后会自动选中）
                if (Subtitle.OnlineSubtitle?.list != null)
                {
                    // Online selection flags are cleared before the server work and stay cleared
                    // if the run stops early.
                    foreach (var lang in Subtitle.OnlineSubtitle.list)
                    {
                        foreach (var sub in lang.subtitles)
                        {
                            sub.IsSelected = false;
                        }
                    }
                }

                // The hash is taken from the converted path returned above, so it matches the file
                // that is uploaded.
                var md5 = JsonEncryption.GetMD5HashFromFile(new FileInfo(filePath));
                var md5Result = await MbpInterface.Srt_md5_checkAsync(md5, MTDetail.box_type);
                SubtitleItemModel? uploaded = null;
                var md5Check = IFHandle.Analyze<SubtitleMd5CheckModel>(md5Result, out _);
                // If the check reply does not parse, uploaded stays null and the method stops
                // below without uploading.
                if (md5Check != null)
                {
                    if (md5Check.IsAbsent())
                    {
                        // 750：md5_available = N，需要 upload
                        uploaded = await UploadExternalSubtitleAsync(sourceItem, filePath, isOpenSubtitle);
                    }
                    else if (md5Check.srt_info != null && md5Check.srt_info.sid > 0)
                    {
                        uploaded = md5Check.srt_info;
                        AppLogger.Debug($"【UploadAndSelect】MD5 已存在，使用 srt_info sid={uploaded.sid}", "VideoSubtitleLstViewModel");
                    }
                    else
                    {
                        // md5Available 可用但 srt_info 尚未返回，兜底上传拿 srt_info
                        uploaded = await UploadExternalSubtitleAsync(sourceItem, filePath, isOpenSubtitle);
                    }
                }

                if (uploaded == null || uploaded.sid <= 0)
                {
                    AppLogger.Debug("【UploadAndSelect】未获得有效 srt_info，跳过选中/刷新", "VideoSubtitleLstViewModel");
                    return;
                }

                // Retyped so the selected entry is handled as an online subtitle in the list and
                // on later clicks.
                uploaded.Type = SubtitleType.Subtitle;
                await ExecuteSrtSelectAndRefreshAsync(uploaded);
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, "UploadAndSelectExternalSubtitleAsync 失败", "VideoSubtitleLstViewModel");
            }
            finally
            {
                Subtitle.IsLoading = false;
            }
        }

        /// <summary>
        /// Returns a path to the UTF-8 converted copy. A path already inside the temp cache with a
        /// known srt_name is reused, and so is an existing upload_file_path inside that cache.
        /// Otherwise the server converts the file and the result is written to the cache, with
        /// srt_name and upload_file_path stored on the item so ResolveExternalUploadPath finds it
        /// next time. Without a usable reply, FileHelper.EnsureSubtitleUploadFilePath decides the
        /// path.
        /// </summary>
        private static async Task<string> EnsureConvertedUploadPathAsync(SubtitleItemModel sourceItem, string filePath)
        {
            var fullPath = Path.GetFullPath(filePath);
            var tmpDir = Path.GetFullPath(FileHelper.SubtitleTmpCacheDir);
            // The cache test is a case-insensitive prefix match of full paths, so
            // C:\Cache\Sub\a.srt counts as inside C:\cache\sub.
            if (fullPath.StartsWith(tmpDir, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(sourceItem.srt_name))
            {
                return filePath;
            }

            if (!string.IsNullOrWhiteSpace(sourceItem.upload_file_path) &&
                File.Exists(sourceItem.upload_file_path) &&
                Path.GetFullPath(sourceItem.upload_file_path).StartsWith(tmpDir, StringComparison.OrdinalIgnoreCase))
            {
                return sourceItem.upload_file_path;
            }

            var convert = IFHandle.Analyze<SubtitleConvertModel>(
                await MbpInterface.Srt_convert_encodingAsync("UTF-8", sourceType: "zip_file", filePath: filePath),
                out _);
            if (convert != null && !string.IsNullOrWhiteSpace(convert.srt_name) && !string.IsNullOrWhiteSpace(convert.srt_content))
            {
                sourceItem.srt_name = convert.srt_name;
                sourceItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, convert.srt_content);
                AppLogger.Debug($"【UploadAndSelect】转码临时文件: {sourceItem.upload_file_path}", "VideoSubtitleLstViewModel");
                return sourceItem.upload_file_path;
            }

            AppLogger.Debug($"【UploadAndSelect】转码未返回 srt_name，回退原路径: {filePath}", "VideoSubtitleLstViewModel");
            return FileHelper.EnsureSubtitleUploadFilePath(filePath);
        }

        private async Task<SubtitleItemModel?> UploadExternalSubtitleAsync(
            SubtitleItemModel sourceItem,
            string filePath,
            bool isOpenSubtitle)
        {
            string uploadResult;
            // Both endpoints take the same arguments. isOpenSubtitle, set from the item type in
            // OnMessageReceived, picks the endpoint for OpenSubtitles files, and the other
            // receives local files. Season and episode are 0 when there is no Episode.
            if (isOpenSubtitle)
            {
                uploadResult = await MbpInterface.Upload_movietv_srtAsync(
                    MTDetail.box_type,
                    MTDetail.id,
                    sourceItem,
                    Episode?.season ?? 0,
                    Episode?.episode ?? 0,
                    new FileInfo(filePath));
            }
            else
            {
                uploadResult = await MbpInterface.Upload_movietv_srt_userAsync(
                    MTDetail.box_type,
                    MTDetail.id,
                    sourceItem,
                    Episode?.season ?? 0,
                    Episode?.episode ?? 0,
                    new FileInfo(filePath));
            }

            var uploaded = TryParseUploadedSubtitle(uploadResult, out var code, out var msg);
            AppLogger.Debug($"【UploadAndSelect】上传完成 code={code}, msg={msg}, sid={uploaded?.sid ?? 0}, path={filePath}, srt_name={sourceItem.srt_name}", "VideoSubtitleLstViewModel");
            return uploaded;
        }

        /// <summary>
        /// Reads the upload reply by hand because data may be an object or a JSON string. code and
        /// msg are filled as soon as the root parses, so the caller can log them even on failure. A
        /// code other than 1, null or array data, a data value that is not an object, or any parse
        /// exception all give null.
        /// </summary>
        private static SubtitleItemModel? TryParseUploadedSubtitle(string? uploadResult, out int? code, out string? msg)
        {
            code = null;
            msg = null;
            if (string.IsNullOrWhiteSpace(uploadResult))
            {
                return null;
            }

            try
            {
                JObject root = JObject.Parse(uploadResult);
                code = root.Value<int?>("code");
                msg = root.Value<string>("msg");

                // 不可用 / srt 格式无效 / 失败 均视为上传失败
                if (code != 1)
                {
                    return null;
                }

                var dataToken = root["data"];
                if (dataToken == null || dataToken.Type == JTokenType.Null || dataToken.Type == JTokenType.Array)
                {
                    return null;
                }

                JObject? data = dataToken.Type == JTokenType.String
                    ? JObject.Parse(dataToken.ToString())
                    : dataToken as JObject;
                if (data == null)
                {
                    return null;
                }

                // srt_info is preferred; a data object without it is read as the subtitle itself.
                JObject? srtInfo = (data["srt_info"] ?? data) as JObject;
                if (srtInfo == null)
                {
                    return null;
                }

                var uploaded = srtInfo.ToObject<SubtitleItemModel>();
                if (uploaded == null)
                {
                    return null;
                }

                // When deserialization leaves no positive sid, the raw sid token and then
                // upload_srt_id are tried. For example, {"upload_srt_id":"345"} yields sid 345
                // when sid itself was missing or not positive.
                if (uploaded.sid <= 0)
                {
                    if (int.TryParse(srtInfo["sid"]?.ToString(), out var sid) && sid > 0)
                    {
                        uploaded.sid = sid;
                    }
                    else if (int.TryParse(srtInfo["upload_srt_id"]?.ToString(), out var upid) && upid > 0)
                    {
                        uploaded.sid = upid;
                    }
                }

                return uploaded.sid > 0 ? uploaded : null;
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, "TryParseUploadedSubtitle 解析失败", "VideoSubtitleLstViewModel");
                return null;
            }
        }

        /// <summary>
        /// Selects a subtitle the server now knows and rebuilds the online list around it. It
        /// records the subtitle as pending, reports the selection without waiting, leaves
        /// OpenSubtitles mode and reloads the online list preferring this sid without pushing
        /// content. After the reload, and again on the UI thread, it stops if playback moved on.
        /// Otherwise it finds or inserts the entry, marks it and sends it to
        /// SubtitleContentViewModel as Item only.
        /// </summary>
        private async Task ExecuteSrtSelectAndRefreshAsync(SubtitleItemModel subtitle)
        {
            var started = CapturePlaybackTarget();
            _pendingTranslatedItem = subtitle;
            _ = MbpInterface.MovieTV_srt_selectAsync(
                MTDetail.box_type,
                MTDetail.id,
                subtitle.sid,
                Episode?.season ?? 0,
                Episode?.episode ?? 0,
                "");

            Subtitle.IsOpenSubtitle = false;
            await ReloadOnlineSubtitlesAsync(subtitle.sid, applySelectedContent: false);
            if (!IsCurrentPlaybackTarget(started))
            {
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }

                // The reload may have produced new objects, so the entry is looked up by sid. The
                // original reference is copied over only when the list's copy has none.
                var display = FindSubtitleInOnlineList(subtitle.sid) ?? InsertTranslatedSubtitle(subtitle);
                display.org_subtitle ??= subtitle.org_subtitle;
                display.Type = SubtitleType.Subtitle;
                MarkSubtitleSelected(display);
                RebindSubtitleList();

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object>
                    {
                        {"Item", display}
                    }));
            });
        }

        /// <summary>
        /// Background half of SelectTranslatedSubtitleAsync. It reloads the online list preferring
        /// the translated sid, then reselects the reloaded entry and sends it to the player,
        /// checking for a playback change before both steps. On failure it falls back to inserting
        /// and marking the translated object locally, so it still appears selected.
        /// </summary>
        private async Task ReloadTranslatedSubtitleInBackgroundAsync(SubtitleItemModel translated, SubtitleItemModel? org)
        {
            var started = CapturePlaybackTarget();
            try
            {
                await ReloadOnlineSubtitlesAsync(
                    preferSelectSid: translated.sid > 0 ? translated.sid : null,
                    applySelectedContent: false);
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsCurrentPlaybackTarget(started))
                    {
                        return;
                    }

                    var display = FindSubtitleInOnlineList(translated.sid) ?? InsertTranslatedSubtitle(translated);
                    // The original captured by the caller is used first, then the translated
                    // object's own, and only when the list entry has none.
                    display.org_subtitle ??= org ?? translated.org_subtitle;
                    display.Type = SubtitleType.Subtitle;

                    // 列表重载后对象可能是新的，必须按 sid 重新标记
                    MarkSubtitleSelected(display);
                    RebindSubtitleList();

                    // 列表刷新完成后再推送播放器内容
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            {"Item", display}
                        }));
                });
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, "ReloadTranslatedSubtitleInBackgroundAsync failed", "VideoSubtitleLstViewModel");
                // 兜底：不重载操作列表，也保证左侧出现「我的」译文并标记
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsCurrentPlaybackTarget(started))
                    {
                        return;
                    }
                    InsertTranslatedSubtitle(translated);
                    MarkSubtitleSelected(translated);
                    RebindSubtitleList();
                });
            }
        }


        #endregion

        #region 私有方法

        /// <summary>
        /// 重新拉取线上字幕、我的字幕与下载字幕，并按优先级恢复选中项
        /// </summary>
        private async Task ReloadOnlineSubtitlesAsync(int? preferSelectSid = null, bool applySelectedContent = true)
        {
            // Rebuilds the online list for the current title and reselects an entry. It fetches
            // the server list, then the user's own subtitles plus those stored with a matching
            // download, builds a "My Subtitle" group from them and swaps the list in on the UI
            // thread. Content is downloaded and published only when applySelectedContent is true.
            // Each await is followed by an identity check, so a late reply for another title is
            // dropped. Exceptions are logged and swallowed.
            if (MTDetail == null)
            {
                return;
            }

            var started = CapturePlaybackTarget();
            // box_type and VideoInfo are copied before the first await, so the request keys stay
            // with the title the reload started for.
            var boxType = MTDetail.box_type;
            var videoInfo = VideoInfo;
            try
            {
                // Item1 is the title id and Item3 and Item4 are season and episode; fid is 0
                // without VideoInfo.
                var listResult = await MbpInterface.MovieTV_srt_list_v2Async(boxType, started.Item1, videoInfo?.fid ?? 0, started.Item3, started.Item4);
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }

                // A failed parse yields an empty list rather than stopping, so personal and
                // downloaded subtitles still appear.
                var subtitleLst = IFHandle.Analyze<SubtitleLstModel>(listResult, out CodeMsgModel codeMsg) ?? new SubtitleLstModel
                {
                    list = new ObservableCollection<SubtitleLangItemModel>()
                };
                subtitleLst.list ??= new ObservableCollection<SubtitleLangItemModel>();

                // 我的字幕：已下载的字幕 + 服务端个人字幕
                var srtList = new List<SubtitleItemModel>();
                var downloads = App.Context.DownloadLstGet();
                // A download matches by title id alone for box_type 1; otherwise its Episode id
                // must also equal the current one. For example, title 57 playing episode id 900
                // takes the subtitles of the download whose Episode id is 900.
                var download = downloads.FirstOrDefault(x => x.MTDetail.id == started.Item1 &&
                    (x.MTDetail.box_type == 1 || x.Episode?.id == started.Item2));
                if (download != null)
                {
                    if (download.MTDetail.box_type == 1)
                    {
                        srtList.AddRange(download.Subtitles);
                    }
                    else if (downloads.FirstOrDefault(x => x.Episode?.id == started.Item2) != null && download.Episode != null)
                    {
                        srtList.AddRange(download.Subtitles);
                    }
                }

                // The user's own subtitles for this title, season and episode are appended after
                // the downloaded ones.
                var mySrt = IFHandle.Analyze<My_srtModel>(await MbpInterface.My_srtAsync(boxType, started.Item1, started.Item3, started.Item4), out codeMsg);
                if (mySrt != null && mySrt.srt_list.Count > 0)
                {
                    srtList.AddRange(mySrt.srt_list);
                }
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }

                // 待选中的字幕尚未出现在任何列表中时，先放入「我的字幕」
                if (_pendingTranslatedItem != null &&
                    !srtList.Any(x => IsSameSubtitleItem(x, _pendingTranslatedItem)) &&
                    !subtitleLst.list.Any(lang => lang.subtitles?.Any(y => IsSameSubtitleItem(y, _pendingTranslatedItem)) == true))
                {
                    // A pending item found neither among the collected subtitles nor in any server
                    // group is placed first in My Subtitle. So a just-uploaded or translated
                    // subtitle shows even before the server lists it.
                    srtList.Insert(0, _pendingTranslatedItem);
                }

                // 补全原文字幕引用
                if (_pendingTranslatedItem?.org_subtitle != null && _pendingTranslatedItem.sid > 0)
                {
                    // Entries with the pending sid get its original subtitle when they lack one,
                    // both among the collected subtitles and in the server groups.
                    foreach (var item in srtList.Where(x => x.sid == _pendingTranslatedItem.sid))
                    {
                        item.org_subtitle ??= _pendingTranslatedItem.org_subtitle;
                    }
                    foreach (var lang in subtitleLst.list)
                    {
                        foreach (var item in lang.subtitles?.Where(x => x.sid == _pendingTranslatedItem.sid) ?? Enumerable.Empty<SubtitleItemModel>())
                        {
                            item.org_subtitle ??= _pendingTranslatedItem.org_subtitle;
                        }
                    }
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsCurrentPlaybackTarget(started))
                    {
                        return;
                    }

                    // Any My Subtitle groups sent by the server are replaced by a single group
                    // built from the collected subtitles, placed at the top. When nothing was
                    // collected, the server's groups are kept as they came.
                    Subtitle.OnlineSubtitle = subtitleLst;
                    if (srtList.Count > 0)
                    {
                        foreach (var mine in subtitleLst.list.Where(x => string.Equals(x.language, "My Subtitle", StringComparison.OrdinalIgnoreCase)).ToList())
                        {
                            subtitleLst.list.Remove(mine);
                        }
                        subtitleLst.list.Insert(0, new SubtitleLangItemModel
                        {
                            language = "My Subtitle",
                            subtitles = new ObservableCollection<SubtitleItemModel>(srtList)
                        });
                    }

                    // The pending item is also placed in its own language group, as
                    // ApplyTranslatedSubtitleToLocalList did before the reload.
                    if (_pendingTranslatedItem != null &&
                        !string.IsNullOrWhiteSpace(_pendingTranslatedItem.language) &&
                        !string.Equals(_pendingTranslatedItem.language, "My Subtitle", StringComparison.OrdinalIgnoreCase))
                    {
                        InsertIntoLanguageGroup(subtitleLst, _pendingTranslatedItem, _pendingTranslatedItem.language!);
                    }

                    RebindSubtitleList();
                });
                if (!IsCurrentPlaybackTarget(started))
                {
                    return;
                }

                // 选中优先级：指定 sid > 待选中字幕 > 服务端已选 > 自动字幕（当前语言第一条）
                SubtitleItemModel? toSelect = null;
                SubtitleLangItemModel? selectedLang = null;
                // Selection priority: a positive preferSelectSid, then the pending item's sid,
                // then the server's select entry, then, with auto subtitles enabled, the first
                // entry of the group named by the subtitle language setting. The automatic step is
                // skipped whenever preferSelectSid was passed, even if that sid was not found.
                if (preferSelectSid.HasValue)
                {
                    var preferSid = preferSelectSid.Value;
                    if (preferSid > 0)
                    {
                        selectedLang = Subtitle.OnlineSubtitle?.list?.FirstOrDefault(x => x.subtitles.Any(y => y.sid == preferSid));
                        toSelect = selectedLang?.subtitles.FirstOrDefault(y => y.sid == preferSid);
                    }
                }

                if (toSelect == null && _pendingTranslatedItem != null)
                {
                    toSelect = FindSubtitleInOnlineList(_pendingTranslatedItem.sid);
                    selectedLang = toSelect != null
                        ? Subtitle.OnlineSubtitle?.list?.FirstOrDefault(x => x.subtitles?.Any(y => y.sid == toSelect.sid) == true)
                        : null;
                }

                if (toSelect == null)
                {
                    var serverSelect = subtitleLst.@select;
                    if (serverSelect != null)
                    {
                        selectedLang = Subtitle.OnlineSubtitle?.list?.FirstOrDefault(x => x.subtitles.Any(y => y.sid == serverSelect.sid));
                        toSelect = selectedLang?.subtitles.FirstOrDefault(y => y.sid == serverSelect.sid);
                    }
                }

                // The group is matched by exact, case-sensitive name against the Key of Country at
                // CountryIndexSubtitle; for example, English picks the first entry of the English
                // group.
                if (toSelect == null && !preferSelectSid.HasValue && App.GlobalVariable.SettingConstant.IsAutoSubtitle)
                {
                    selectedLang = Subtitle.OnlineSubtitle?.list?.FirstOrDefault(x =>
                        x.language.Equals(Country[App.GlobalVariable.SettingConstant.CountryIndexSubtitle].Key));
                    toSelect = selectedLang?.subtitles.FirstOrDefault();
                }

                // Selection is applied only when both an entry and its group were found. That
                // group alone is selected, and every entry with the same sid is marked, including
                // a copy in My Subtitle.
                if (toSelect != null && selectedLang != null && Subtitle.OnlineSubtitle?.list != null)
                {
                    foreach (var lang in Subtitle.OnlineSubtitle.list)
                    {
                        lang.IsSelected = lang == selectedLang;
                        foreach (var sub in lang.subtitles)
                        {
                            sub.IsSelected = sub.sid == toSelect.sid;
                        }
                    }

                    // Content is downloaded from file_path and published with its parsed SRT only
                    // when requested. The identity check after the download drops it if playback
                    // changed in the meantime.
                    if (applySelectedContent && !string.IsNullOrWhiteSpace(toSelect.file_path))
                    {
                        var contentText = await IFHandle.ApiGetRequestAsync(toSelect.file_path);
                        if (!IsCurrentPlaybackTarget(started))
                        {
                            return;
                        }

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>()
                        {
                            {"Item", toSelect},
                            {"ContentText", contentText},
                            {"Content", SubtitleOperation.ParseSrt(contentText)}
                        }));
                    }
                }
                else if (applySelectedContent && SubtitleTranslateRules.ShouldClearDisplayedSubtitleWhenNothingSelected(false))
                {
                    // With nothing selected, SubtitleTranslateRules decides whether the on-screen
                    // subtitle is cleared.
                    PublishClearDisplayedSubtitle();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, "ReloadOnlineSubtitlesAsync 失败", "VideoSubtitleLstViewModel");
            }
        }

        /// <summary>
        /// ReloadOnlineSubtitlesAsync 捕获影片身份，用于丢弃已切换影片后的旧请求结果。
        /// </summary>
        private ValueTuple<int, int, int, int> CapturePlaybackTarget()
        {
            // Snapshots the playback identity as title id, episode id, season and episode, with 0
            // for anything missing. For example, a title with id 42 and no Episode gives (42, 0,
            // 0, 0).
            return (MTDetail?.id ?? 0, Episode?.id ?? 0, Episode?.season ?? 0, Episode?.episode ?? 0);
        }

        /// <summary>
        /// ReloadOnlineSubtitlesAsync 在每次 await 后调用，确保后台回写不会写入第二部影片。
        /// </summary>
        private bool IsCurrentPlaybackTarget(ValueTuple<int, int, int, int> started)
        {
            // Compares the snapshot with the current properties. SubtitleTranslateRules decides
            // when a difference counts, and callers drop their results when this returns false.
            return SubtitleTranslateRules.ShouldApplyBackgroundTranslatedSubtitle(
                started.Item1,
                started.Item2,
                started.Item3,
                started.Item4,
                MTDetail?.id ?? 0,
                Episode?.id ?? 0,
                Episode?.season ?? 0,
                Episode?.episode ?? 0);
        }

        /// <summary>
        /// 旧影片关闭时通知字幕渲染控件移除最后一行，不修改 VLC 播放进度或视频轨道。
        /// </summary>
        private void PublishClearDisplayedSubtitle()
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
            {
                {"ClearDisplayedSubtitle", true}
            }));
        }

        /// <summary>
        /// 获取OpenSubtitles API使用的imdb_id
        /// 电视剧优先使用当前集的imdb_id，电影使用影片的imdb_id
        /// </summary>
        private string GetImdbIdForOpenSubtitles()
        {
            // Starts empty, so a missing id on either branch ends up as an empty string.
            // Surrounding spaces are trimmed at the end, e.g. " abc " becomes "abc", so callers
            // only need to test IsNullOrEmpty.
            string imdbId = string.Empty;

            AppLogger.Debug("【GetImdbIdForOpenSubtitles】开始获取imdb_id", "VideoSubtitleLstViewModel");
            AppLogger.Debug($"MTDetail.box_type: {MTDetail?.box_type ?? 0}", "VideoSubtitleLstViewModel");
            AppLogger.Debug($"Episode != null: {Episode != null}", "VideoSubtitleLstViewModel");
            AppLogger.Debug($"MTDetail.imdb_id: {MTDetail?.imdb_id ?? "null"}", "VideoSubtitleLstViewModel");
            AppLogger.Debug($"Episode?.imdb_id: {Episode?.imdb_id ?? "null"}", "VideoSubtitleLstViewModel");

            // 对于电视剧，优先使用当前集的imdb_id（最准确）
            if (MTDetail.box_type == 2 && Episode != null)
            {
                imdbId = Episode.imdb_id ?? string.Empty;
                AppLogger.Debug($"使用Episode.imdb_id (电视剧集): {imdbId}", "VideoSubtitleLstViewModel");
            }
            else
            {
                imdbId = MTDetail.imdb_id ?? string.Empty;
                AppLogger.Debug($"使用MTDetail.imdb_id (电影): {imdbId}", "VideoSubtitleLstViewModel");
            }

            var result = string.IsNullOrWhiteSpace(imdbId) ? string.Empty : imdbId.Trim();
            AppLogger.Debug($"最终返回的imdb_id: {result}", "VideoSubtitleLstViewModel");
            return result;
        }



        /// <summary>
        /// 获取当前界面语言对应的OpenSubtitles语言代码
        /// </summary>
        private string GetCurrentLanguageCode()
        {
            // Sources in order: the stored SubtitleCountryCode when it is not blank, then the
            // Value of Country at CountryIndexSubtitle when that index is in range, then en. The
            // result is not passed through ResolveOpenSubtitleLanguageCode here; some callers
            // resolve it afterwards.
            var storedCode = App.GlobalVariable.SettingConstant.SubtitleCountryCode;
            if (!string.IsNullOrWhiteSpace(storedCode))
            {
                return storedCode;
            }

            // 从Country列表根据CountryIndexSubtitle获取语言代码
            if (Country != null && Country.Count > 0 &&
                App.GlobalVariable.SettingConstant.CountryIndexSubtitle >= 0 &&
                App.GlobalVariable.SettingConstant.CountryIndexSubtitle < Country.Count)
            {
                // Country列表格式: KeyValuePair<string, string>(Key=语言名称, Value=语言代码)
                return Country[App.GlobalVariable.SettingConstant.CountryIndexSubtitle].Value;
            }

            // 默认返回英文
            return "en";
        }

        /// <summary>
        /// 将面板语言名转换为OpenSubtitles语言代码
        /// </summary>
        private string GetLanguageCodeFromLanguageName(string languageName)
        {
            // Maps a group name back to a code. The exact name More uses the current language, a
            // common language name gives its resolved code, a name found in Country gives
            // Country's raw code, and anything else gives en. For example, Portuguese gives pt,
            // while an unknown name gives en.
            if (languageName == "More")
            {
                // More使用当前界面语言
                return GetCurrentLanguageCode();
            }

            // 查找常规语言 - 比较Key（显示名称）
            var normalLang = _normalLanguages.FirstOrDefault(x => x.Key.Equals(languageName, StringComparison.OrdinalIgnoreCase));
            if (!normalLang.Equals(default(KeyValuePair<string, string>)))
            {
                return ResolveOpenSubtitleLanguageCode(normalLang.Value);
            }

            // 如果在_normalLanguages中找不到，尝试从Country列表中查找
            if (Country != null && !string.IsNullOrEmpty(languageName))
            {
                // Country的KeyValuePair<string, string>格式是 (Key=语言名称, Value=语言代码)
                var countryLang = Country.FirstOrDefault(x => x.Key.Equals(languageName, StringComparison.OrdinalIgnoreCase));
                if (!countryLang.Equals(default(KeyValuePair<string, string>)))
                {
                    return countryLang.Value;
                }
            }

            // 默认返回英文
            return "en";
        }

        /// <summary>
        /// 将 pt-PT、id 等代码转换为 OpenSubtitles 搜索认可的代码。
        /// </summary>
        private static string ResolveOpenSubtitleLanguageCode(string? code)
        {
            // Maps two codes used by the common list and settings to the forms sent to
            // OpenSubtitles, comparing ignoring case: pt-PT becomes pt and id becomes in. Any
            // other code, null included, is returned unchanged.
            if (string.Equals(code, "pt-PT", StringComparison.OrdinalIgnoreCase))
            {
                return "pt";
            }

            if (string.Equals(code, "id", StringComparison.OrdinalIgnoreCase))
            {
                return "in";
            }

            return code!;
        }

        /// <summary>
        /// 获取当前应该显示的OpenSubtitles语言列表
        /// 当前语言置顶，最近使用的语言排第二，其余为常规语言
        /// </summary>
        private List<KeyValuePair<string, string>> GetCurrentOpenSubtitlesLanguages()
        {
            // 构建完整列表
            var allLanguages = new List<KeyValuePair<string, string>>(_normalLanguages);

            // 当前语言在常规语言中时移到第一位
            var currentLangCode = GetCurrentLanguageCode();
            // Builds the group order from a copy of the common list, with the current language
            // moved to the front and the most recently chosen other language placed second. For
            // example, with current code fr and last choice Japanese the order starts French,
            // Japanese, English, German. The current language is found by comparing each resolved
            // common code with the current code as stored.
            var currentLangInNormal = _normalLanguages.FirstOrDefault(x =>
                ResolveOpenSubtitleLanguageCode(x.Value).Equals(currentLangCode, StringComparison.OrdinalIgnoreCase));

            if (!currentLangInNormal.Equals(default(KeyValuePair<string, string>)))
            {
                allLanguages.Remove(currentLangInNormal);
                allLanguages.Insert(0, currentLangInNormal);
            }

            // 检查用户最近使用的语言
            var lastSelected = App.GlobalVariable.SettingConstant.LastSelectedOpenSubtitlesLanguage;
            // The last choice is skipped when unset, empty, or the same language as the current
            // one. When it duplicates a common entry, that entry is removed first so the language
            // appears once. Math.Min keeps the insert index valid if the list were empty.
            if (lastSelected.HasValue)
            {
                var lastLang = lastSelected.Value;
                // 只有在当前语言不同时才添加lastLang到第二位
                if (!lastLang.Equals(default(KeyValuePair<string, string>)) &&
                    !ResolveOpenSubtitleLanguageCode(lastLang.Value).Equals(currentLangCode, StringComparison.OrdinalIgnoreCase))
                {
                    // 从常规列表中移除（如果存在）
                    var existingLang = allLanguages.FirstOrDefault(x =>
                        ResolveOpenSubtitleLanguageCode(x.Value).Equals(ResolveOpenSubtitleLanguageCode(lastLang.Value), StringComparison.OrdinalIgnoreCase));
                    if (!existingLang.Equals(default(KeyValuePair<string, string>)))
                    {
                        allLanguages.Remove(existingLang);
                    }
                    // 在第二位插入
                    allLanguages.Insert(Math.Min(1, allLanguages.Count), lastLang);
                }
            }

            return allLanguages;
        }

        /// <summary>
        /// 根据当前界面语言确保默认语言被选中
        /// </summary>
        private void EnsureDefaultOpenSubtitleLanguageSelected(string preferredLangCode)
        {
            // Makes sure one group other than More is selected. An already selected one stays;
            // else the group whose mapped code equals the preferred code is chosen; else the first
            // non-More group. The group is searched only when it is still empty.
            if (Subtitle.OpenSubtitle?.list == null || Subtitle.OpenSubtitle.list.Count == 0)
            {
                return;
            }

            // 根据当前界面语言查找匹配的语言项
            preferredLangCode = ResolveOpenSubtitleLanguageCode(preferredLangCode);

            // 查找应该被选中的语言项
            // 优先级:1. 已经被选中的IsSelected=true项(保持不变) 2.匹配preferredLangCode的项 3.第一个语言项(排除More)
            var selectedLang = Subtitle.OpenSubtitle.list.FirstOrDefault(x => x.IsSelected && !x.language.Equals("More", StringComparison.OrdinalIgnoreCase));

            if (selectedLang == null)
            {
                // 查找匹配当前语言的项
                selectedLang = Subtitle.OpenSubtitle.list.FirstOrDefault(x =>
                !x.language.Equals("More", StringComparison.OrdinalIgnoreCase) &&
                    ResolveOpenSubtitleLanguageCode(GetLanguageCodeFromLanguageName(x.language)).Equals(preferredLangCode, StringComparison.OrdinalIgnoreCase));

                // 如果没找到匹配的,选第一个非More的项
                if (selectedLang == null)
                {
                    selectedLang = Subtitle.OpenSubtitle.list.FirstOrDefault(x =>
                    !x.language.Equals("More", StringComparison.OrdinalIgnoreCase));
                }
            }

            if (selectedLang == null)
            {
                AppLogger.Debug("【OpenSubtitle】无法确定默认语言", "VideoSubtitleLstViewModel");
                return;
            }

            // Set before the IsSelected loop, so the PropertyChanged handler finds this group
            // already handled and starts no second search for it.
            _lastSelectedLanguage = selectedLang;

            // 设置选中状态
            foreach (var lang in Subtitle.OpenSubtitle.list)
            {
                lang.IsSelected = lang == selectedLang;
            }

            AppLogger.Debug($"【OpenSubtitle】默认选中语言: {selectedLang.language}, 已有字幕数: {selectedLang.subtitles?.Count ?? 0}", "VideoSubtitleLstViewModel");

            // 如果选中的语言没有字幕数据,手动触发加载
            if (selectedLang.subtitles == null || selectedLang.subtitles.Count == 0)
            {
                HandleLanguageSelection(selectedLang);
            }
        }

        /// <summary>
        /// 订阅OpenSubtitle语言项的IsSelected属性变化
        /// </summary>
        private void SubscribeOpenSubtitleLanguageSelection(SubtitleLangItemModel langItem)
        {
            // Attaches a handler that reacts to IsSelected becoming true on an OpenSubtitles
            // group. It always asks PlayerView to keep the popup open and returns for the group
            // already handled. Otherwise it waits 150 ms and, on the UI thread, searches only if
            // the group is still selected, the OpenSubtitles list is still showing, initialization
            // has finished and no other path handled the group first.
            langItem.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SubtitleLangItemModel.IsSelected))
                {
                    if (s is SubtitleLangItemModel item && item.IsSelected)
                    {
                        AppLogger.Debug($"【IsSelectedChanged】语言 {item.language} 的IsSelected变为true", "VideoSubtitleLstViewModel");

                        // 防止重复处理同一个项
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
                        {
                            {"PopSubtitle",true},
                        }));
                        if (_lastSelectedLanguage == item)
                        {
                            AppLogger.Debug("【IsSelectedChanged】跳过处理（同一个语言，已处理过）", "VideoSubtitleLstViewModel");
                            return;
                        }

                        // 延迟处理,确保UI先更新
                        Task.Delay(150).ContinueWith(_ =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 再次检查条件,确保状态没有变化
                                if (item.IsSelected && Subtitle.IsOpenSubtitle && !_isInitializingOpenSubtitle && _lastSelectedLanguage != item)
                                {
                                    _lastSelectedLanguage = item;
                                    AppLogger.Debug($"【IsSelectedChanged】准备处理语言选择: {item.language}", "VideoSubtitleLstViewModel");
                                    HandleLanguageSelection(item);
                                }
                                else
                                {
                                    AppLogger.Debug("【IsSelectedChanged】状态已变化，取消处理", "VideoSubtitleLstViewModel");
                                }
                            });
                        });
                    }
                }
            };
        }

        /// <summary>
        /// 处理语言选择,加载对应的OpenSubtitles
        /// </summary>
        private void HandleLanguageSelection(SubtitleLangItemModel langItem)
        {
            // Loads OpenSubtitles results for one group; More only changes the selection and
            // searches nothing. Any other group turns IsLoading on, deselects the other groups
            // without selecting itself, and searches with the group's code. The reply replaces the
            // group's entries and resets its paging. With an empty imdb id, IsLoading is cleared
            // right away and nothing is searched.
            if (langItem == null)
            {
                AppLogger.Debug("【HandleLanguageSelection】langItem为null", "VideoSubtitleLstViewModel");
                return;
            }

            AppLogger.Debug($"【HandleLanguageSelection】开始处理语言选择: {langItem.language}, IsSelected: {langItem.IsSelected}", "VideoSubtitleLstViewModel");

            // 保持字幕菜单显示
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>
            {
                {"PopSubtitle",true},
            }));
            if (langItem.language.Equals("More", StringComparison.OrdinalIgnoreCase))
            {
                // 选择了"More",只选中More
                if (Subtitle.OpenSubtitle != null)
                {
                    foreach (var lang in Subtitle.OpenSubtitle.list)
                    {
                        lang.IsSelected = lang == langItem;
                    }
                }
                _lastSelectedLanguage = langItem;
                AppLogger.Debug("【OpenSubtitle-More】显示全量语言列表", "VideoSubtitleLstViewModel");
                return;
            }

            Subtitle.IsLoading = true;

            // 取消其他语言的选中状态
            if (Subtitle.OpenSubtitle != null)
            {
                foreach (var lang in Subtitle.OpenSubtitle.list)
                {
                    if (lang != langItem)
                    {
                        lang.IsSelected = false;
                    }
                }
            }

            var imdbId = GetImdbIdForOpenSubtitles();
            if (string.IsNullOrEmpty(imdbId))
            {
                AppLogger.Debug("【OpenSubtitle-语言选择】imdb_id为空，无法搜索字幕", "VideoSubtitleLstViewModel");
                Subtitle.IsLoading = false;
                return;
            }

            // 根据选中的语言加载对应的字幕
            var langCode = GetLanguageCodeFromLanguageName(langItem.language);

            AppLogger.Debug($"【OpenSubtitle-语言选择】开始搜索字幕，语言: {langItem.language} (code: {langCode})", "VideoSubtitleLstViewModel");

            _ = MbpInterface.Opensubtitles_searchAsync(imdbId, languages: langCode, translated_languages: langCode).ContinueWith(t =>
            {
                AppLogger.Debug($"【OpenSubtitle-语言选择】收到API返回数据，长度: {t.Result?.Length ?? 0}", "VideoSubtitleLstViewModel");

                OpenSubtitleModel? openSubtitle =
    IFHandle.Analyze<OpenSubtitleModel>(t.Result, out CodeMsgModel codeMsg);
                if (openSubtitle != null)
                {
                    AppLogger.Debug($"【OpenSubtitle-语言选择】解析成功，找到 {openSubtitle?.list?.Count} 个字幕", "VideoSubtitleLstViewModel");

                    // 转换为SubtitleItemModel列表
                    List<SubtitleItemModel> subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);

                    // 在UI线程更新，直接填充到当前语言项
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Entries are replaced inside the existing collection when there is one,
                        // so views bound to it update without receiving a new collection.
                        if (langItem.subtitles == null)
                        {
                            langItem.subtitles = new ObservableCollection<SubtitleItemModel>(subtitlesItems);
                        }
                        else
                        {
                            langItem.subtitles.Clear();
                            foreach (var item in subtitlesItems)
                            {
                                langItem.subtitles.Add(item);
                            }
                        }

                        // 重置分页信息
                        langItem.IndexPage = 1;
                        // This search returned page 1, so the next scroll asks for page 2.
                        langItem.IsLastPage = false;

                        AppLogger.Debug($"【OpenSubtitle-语言选择】字幕列表已更新，数量: {langItem.subtitles?.Count ?? 0}", "VideoSubtitleLstViewModel");
                    });
                }
                else
                {
                    AppLogger.Debug($"【OpenSubtitle-语言选择】解析失败，code: {codeMsg?.code}, msg: {codeMsg?.msg ?? "null"}", "VideoSubtitleLstViewModel");
                }

                // Cleared in the continuation whether parsing succeeded or not.
                Subtitle.IsLoading = false;
            });
        }



        // 当用户从右侧弹出列表选择其他语言时，重新加载OpenSubtitles
        private async Task ReloadOpenSubtitlesWithLanguage(KeyValuePair<string, string> selectedLang)
        {
            // 记录用户最近使用的语言
            App.GlobalVariable.SettingConstant.LastSelectedOpenSubtitlesLanguage = selectedLang;

            // 更新语言列表顺序(会将lastLang插入到第二位)
            GetCurrentOpenSubtitlesLanguages();

            // 清空现有字幕列表，强制重新初始化
            if (Subtitle.OpenSubtitle != null)
            {
                // Handles a language chosen from the full list, which is saved as the last chosen
                // OpenSubtitles language. Every group is emptied, deselected and reset to page 1,
                // and a search runs with the pair's code as given. The result fills the group of
                // that name, or a new group inserted before More, and that group becomes the
                // selected one. On a parse failure the groups stay empty.
                foreach (var lang in Subtitle.OpenSubtitle.list)
                {
                    lang.subtitles?.Clear();
                    lang.IsSelected = false;
                    lang.IndexPage = 1;
                    lang.IsLastPage = false;
                }
            }

            Subtitle.IsLoading = true;

            var imdbId = GetImdbIdForOpenSubtitles();
            if (string.IsNullOrEmpty(imdbId))
            {
                AppLogger.Debug("【OpenSubtitle-重新加载】imdb_id为空，无法搜索字幕", "VideoSubtitleLstViewModel");
                Subtitle.IsLoading = false;
                return;
            }

            // 调用API搜索选中的语言（使用Value作为语言代码）
            AppLogger.Debug($"【OpenSubtitle-重新加载】开始搜索字幕，语言: {selectedLang.Key} ({selectedLang.Value})", "VideoSubtitleLstViewModel");

            // The code is sent without ResolveOpenSubtitleLanguageCode, unlike the other searches.
            var responseStr = await MbpInterface.Opensubtitles_searchAsync(imdbId, languages: selectedLang.Value, translated_languages: selectedLang.Value);

            var openSubtitle = IFHandle.Analyze<OpenSubtitleModel>(responseStr, out var codeMsg); if (openSubtitle != null)
            {
                AppLogger.Debug($"【OpenSubtitle-重新加载】解析成功，找到 {openSubtitle?.list?.Count} 个字幕", "VideoSubtitleLstViewModel");

                // 转换为SubtitleItemModel列表
                List<SubtitleItemModel> subtitlesItems = OpenSubtitleLstToSubtitleLst(openSubtitle);

                // 更新UI
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 查找现有的语言项
                    var existingLang = Subtitle.OpenSubtitle?.list.FirstOrDefault(x =>
                    x.language.Equals(selectedLang.Key, StringComparison.OrdinalIgnoreCase));

                    if (existingLang != null)
                    {
                        // 如果已存在,更新其字幕列表
                        if (existingLang.subtitles == null)
                        {
                            existingLang.subtitles = new ObservableCollection<SubtitleItemModel>(subtitlesItems);
                        }
                        else
                        {
                            existingLang.subtitles.Clear();
                            foreach (var item in subtitlesItems)
                            {
                                existingLang.subtitles.Add(item);
                            }
                        }

                        // Selecting the group fires its PropertyChanged handler.
                        // _lastSelectedLanguage is set at the end of this same UI callback, before
                        // the handler's delayed check can run, so that check finds the group
                        // handled and skips another search.
                        existingLang.IsSelected = true;
                        existingLang.IndexPage = 1;
                        existingLang.IsLastPage = false;

                        AppLogger.Debug($"【OpenSubtitle-重新加载】字幕列表已更新，数量: {existingLang.subtitles?.Count ?? 0}", "VideoSubtitleLstViewModel");
                    }
                    else
                    {
                        // 如果不存在,创建新语言项并插入到列表中
                        var newLang = new SubtitleLangItemModel()
                        {
                            language = selectedLang.Key,
                            subtitles = new ObservableCollection<SubtitleItemModel>(subtitlesItems),
                            IsSelected = true,
                            IndexPage = 1,
                            IsLastPage = false
                        };

                        // 必须订阅在添加到列表之前，确保新语言项能捕获到IsSelected变化
                        SubscribeOpenSubtitleLanguageSelection(newLang);

                        // 使用FindIndex方法和Lambda表达式查找"More"的位置
                        var moreIndex = Subtitle.OpenSubtitle?.list.ToList().FindIndex(x => x.language.Equals("More", StringComparison.OrdinalIgnoreCase)) ?? -1;

                        // For example, with sixteen groups whose last is More at index 15, the new
                        // group goes to index 15 and More moves to 16. With no More, the new group
                        // goes first.
                        if (moreIndex >= 0)
                        {
                            // 插入到"More"之前
                            Subtitle.OpenSubtitle?.list.Insert(moreIndex, newLang);
                        }
                        else
                        {
                            // 如果没找到"More",插到第一位
                            Subtitle.OpenSubtitle?.list.Insert(0, newLang);
                        }

                        AppLogger.Debug($"【OpenSubtitle-重新加载】新语言已添加到列表，数量: {newLang.subtitles?.Count ?? 0}", "VideoSubtitleLstViewModel");
                    }

                    // 更新其他语言的选中状态(取消其他语言的选中状态)
                    if (Subtitle.OpenSubtitle != null)
                    {
                        // Group selection is reset by name across the whole list, so only groups
                        // named like the choice, ignoring case, stay selected.
                        foreach (var lang in Subtitle.OpenSubtitle.list)
                        {
                            lang.IsSelected = lang.language.Equals(selectedLang.Key, StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    // 更新_lastSelectedLanguage(使用已存在项或新添加的项)
                    _lastSelectedLanguage = Subtitle.OpenSubtitle?.list.FirstOrDefault(x =>
                        x.language.Equals(selectedLang.Key, StringComparison.OrdinalIgnoreCase));
                });
            }
            else
            {
                AppLogger.Debug($"【OpenSubtitle-重新加载】解析失败，code: {codeMsg?.code}, msg: {codeMsg?.msg ?? "null"}", "VideoSubtitleLstViewModel");
            }

            Subtitle.IsLoading = false;
        }

        /// <summary>
        /// 转化为统一的字幕结构
        /// </summary>
        /// <param name="openSubtitle"></param>
        /// <returns></returns>
        private List<SubtitleItemModel> OpenSubtitleLstToSubtitleLst(OpenSubtitleModel openSubtitle)
        {
            // Converts each OpenSubtitles result into a SubtitleItemModel of type OpenSubtitle.
            // sid is the first file's file_id, and the display language comes from Country by
            // exact code match, falling back to the code itself. add_time is seconds since
            // 1970-01-01, e.g. an upload date of 1970-01-02 gives 86400. A result with no files or
            // an unreadable date throws inside the try and is skipped, so the output can be
            // shorter than the input.
            List<SubtitleItemModel> subtitlesItems = new();
            openSubtitle.list.ForEach(item =>
            {
                try
                {
                    subtitlesItems.Add(new SubtitleItemModel()
                    {
                        Type = SubtitleType.OpenSubtitle,
                        sid = item.files.First().file_id,
                        file_name = item.files.FirstOrDefault()?.file_name,
                        lang = item.language,
                        language = Country.FirstOrDefault(x => x.Value.Equals(item.language)).Key ?? item.language,
                        add_time = (long)(Convert.ToDateTime(item.upload_date) - new DateTime(1970, 1, 1)).TotalSeconds,
                        count = item.download_count
                    });
                }
                catch
                {
                }
            });
            return subtitlesItems;
        }

        #endregion
    }
}
