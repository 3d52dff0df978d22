/*
 * Backs a TV-series detail page. On navigation it resolves a show id from the navigation value and
 * fills the page with skeleton placeholders. It then replaces them with data fetched through
 * MbpInterface and parsed with IFHandle.Analyze: the show's detail, actors, comment count,
 * feedback types, the user's playlists, the show's playlists and watch-plan progress. MTDetail is
 * the state most methods read and update; after a full load, a language switch or a post-playback
 * refresh, the episodes are sorted and paged, linked to entries in the download store, and a year
 * or season filter is restored. The filter lives in two private fields, is saved per show before
 * playback opens, and is read back through TvEpisodeFilterStore on the next load. The view model
 * reaches its view and the main window by publishing keyed dictionaries on MessageSentEvent,
 * receives its own messages through a filtered subscription, and turns user actions into API
 * calls, Prism dialogs and, for playback, a new player window.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.MyLibrary.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
   internal class TVDetailViewModel : BindableBase, INavigationAware
    {
        readonly IRegionManager _regionManager;
        readonly IContainerExtension _container;
        readonly IEventAggregator _eventAggregator;
        readonly IDialogService _dialog;
        /// <summary>
        /// Language code the detail is requested in. It starts null, is set from the selected
        /// country setting on each navigation, falls back to "en" when the show does not list that
        /// language, and changes only after a successful fetch in the language picker.
        /// </summary>
        string _lang = null;
        string _classification;
        /// <summary>
        /// When true, episode lists are sorted by episode number descending;
        /// BindEpisodeListFromDetail and ExecuteEpisodeFind both read it.
        /// </summary>
        bool _order;
        /// <summary>
        /// Together with _pendingYear, this holds the episode filter in effect: year mode with a
        /// year (-1 meaning unreleased episodes), or season mode with year 0. Every filter path
        /// sets both fields, and PersistPendingFilter saves them per show before playback opens.
        /// </summary>
        bool _pendingYearMode;
        int _pendingYear;
        /// <summary>
        /// Detail语言
        /// </summary>
        public string Lang
        {
            get { return _lang; }
            set { SetProperty(ref _lang, value); }
        }

        /// <summary>
        /// Detail来自传入的年份或者季
        /// </summary>
        public string Classification
        {
            get { return _classification; }
            set { SetProperty(ref _classification, value); }
        }

        /// <summary>
        /// Episode顺序
        /// </summary>
        public bool Order
        {
            get { return _order; }
            set { SetProperty(ref _order, value); }
        }

        bool _isDownloading;
        /// <summary>
        /// 是否正在下载播放
        /// </summary>
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set
            {
                SetProperty(ref _isDownloading, value);
                // The check reads the field, not SetProperty's result, so any set with true
                // publishes a null "SViewer" entry to the view, even when the value was already
                // true; setting false only updates the property.
                if (_isDownloading) _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "SViewer", null } }));
            }
        }

        MTDetailModel _mTDetail;
        /// <summary>
        /// Detail资源
        /// </summary>
        public MTDetailModel MTDetail
        {
            get { return _mTDetail; }
            set { SetProperty(ref _mTDetail, value); }
        }

        List<EpisodeItem> _episodeLst;
        /// <summary>
        /// Episode资源
        /// </summary>
        public List<EpisodeItem> EpisodeLst
        {
            get { return _episodeLst; }
            set { SetProperty(ref _episodeLst, value); }
        }

        List<EpisodeGroupingModel> _episodeGroup;
        /// <summary>
        /// Episode分组
        /// </summary>
        public List<EpisodeGroupingModel> EpisodeGroup
        {
            get { return _episodeGroup; }
            set { SetProperty(ref _episodeGroup, value); }
        }

        List<ActorModel> _actors;
        /// <summary>
        /// Detail演员
        /// </summary>
        public List<ActorModel> Actors
        {
            get { return _actors; }
            set { SetProperty(ref _actors, value); }
        }

        bool _actorsMore;
        /// <summary>
        /// 演员更多
        /// </summary>
        public bool ActorsMore
        {
            get { return _actorsMore; }
            set { SetProperty(ref _actorsMore, value); }
        }

        ObservableCollection<PlaylistDetailModel> _playlistsItems;
        /// <summary>
        /// 播放清单出现在匹配查询中
        /// </summary>
        public ObservableCollection<PlaylistDetailModel> PlaylistsItems
        {
            get { return _playlistsItems; }
            set { SetProperty(ref _playlistsItems, value); }
        }

        List<FeedbackTypeItemModel> _feedbackTypeItems;
        /// <summary>
        /// 反馈类型
        /// </summary>
        public List<FeedbackTypeItemModel> FeedbackTypeItems
        {
            get { return _feedbackTypeItems; }
            set { SetProperty(ref _feedbackTypeItems, value); }
        }

        LoadingMoreModel _loading;
        /// <summary>
        /// 播放列表加载更多
        /// </summary>
        public LoadingMoreModel Loading
        {
            // Created lazily, so paging code can read IsLastPage or IndexPage before any
            // navigation has assigned one; assigning a new instance restarts playlist paging.
            get { return _loading ??= new LoadingMoreModel(); }
            set { SetProperty(ref _loading, value); }
        }

        MTDetailWaitingModel _waiting;
        /// <summary>
        /// Detail观看计划
        /// </summary>
        public MTDetailWaitingModel Waiting
        {
            get { return _waiting; }
            set { SetProperty(ref _waiting, value); }
        }

        /// <summary>
        /// detailViewModel
        /// </summary>
        /// <param name="container"></param>
        /// <param name="regionManager"></param>
        /// <param name="eventAggregator"></param>
        /// <param name="dialog"></param>
        public TVDetailViewModel(IContainerExtension container,IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            // Pointer position recorded when NavigateDetailCommand is invoked with null; the
            // lambda captures this local, so the value survives between that call and the next one
            // carrying an item, which is how press and release are paired.
            System.Windows.Point Start = default;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            #region 事件
            // Only messages keyed to this view model reach OnMessageReceived; the view and the
            // main window are reached by publishing under their own keys.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                filter: msg => msg.Key.Equals(PrismManager.TVDetailViewModel));
            #endregion

            #region 命令
            CloseCommand = new DelegateCommand(ExecuteClose);
            ContinuePlayCommand = new DelegateCommand<object>(ExecuteContinuePlay);
            FeedbackProblemsCommand = new DelegateCommand<object>(ExecuteFeedbackProblems);
            FeedbackLikeCommand = new DelegateCommand<object>(ExecuteFeedbackLike);
            FavoriteCommand = new DelegateCommand<object>(ExecuteFavorite);
            AddToMovielistCommand = new DelegateCommand<object>(ExecuteAddToMovielist);
            DownloadCommand = new DelegateCommand<object>(ExecuteDownload);
            CommentCommand = new DelegateCommand<object>(ExecuteComment);
            LangSelectCommand = new DelegateCommand<object>(ExecuteLangSelect);
            DetailsShareCommand = new DelegateCommand<object>(ExecuteDetailsShare);
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null parameter marks the start of a gesture: only the position is recorded,
                // and the call that carries the clicked item does the rest.
                if (p == null)
                {
                    Start = System.Windows.Input.Mouse.GetPosition(null);
                    return;
                } 
                var end = System.Windows.Input.Mouse.GetPosition(null);
                // Navigation happens only when the pointer moved less than the system drag
                // thresholds on both axes, so dragging across a scrolling list opens nothing.
                // Example: with a threshold of 4, a move of (10, 1) counts as a drag and does
                // nothing, while (2, 1) navigates.
                var diff = end-Start;
                if (System.Math.Abs(diff.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
                    System.Math.Abs(diff.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
                {
                    // An actor opens ActorDetailView in the main region through the main window
                    // view model, with the actor as its value.
                    if (p is ActorModel actorModel)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            {PrismManager.MainViewRegionName,PrismManager.ActorDetailView},{"value",actorModel}
                        }));
                        return;
                    } 
                    // A playlist opens PlaylistDetailView the same way; any other item type does
                    // nothing.
                    if (p is PlaylistDetailModel playlistDetailModel)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            {PrismManager.MainViewRegionName,PrismManager.PlaylistDetailView},{"value",playlistDetailModel}
                        }));
                        return;
                    }
                }
            });
            EpisodeFindCommand = new DelegateCommand<object>(ExecuteEpisodeFind);
            EpisodeLikeCommand = new DelegateCommand<object>(ExecuteEpisodeLike);
            EpisodeDisLikeCommand = new DelegateCommand<object>(ExecuteEpisodeDisLike);
            EpisodePlayCommand = new DelegateCommand<object>(ExecuteEpisodePlay);
            WatchPlanCommand = new DelegateCommand<object>(ExecuteWatchPlan);
            MoreActorCommand = new DelegateCommand<object>(ExecuteMoreActor);
            MovielistsMoreCommand = new DelegateCommand<object>(ExecuteMovielistsMore);
            MovieWachedCommand = new DelegateCommand<object>(ExecuteMovieWached);
            MovieSliderCommand = new DelegateCommand<object>(ExecuteMovieSlider);
            EpisodePageCommand= new DelegateCommand<object>(ExecuteEpisodePage);
            #endregion


        }
        #region 命令
        /// <summary>
        /// 关闭命令
        /// </summary>
        public DelegateCommand CloseCommand { get; set; }
        /// <summary>
        /// 播放命令
        /// </summary>
        public DelegateCommand<object> ContinuePlayCommand { get; set; }
        /// <summary>
        /// 反馈问题命令
        /// </summary>
        public DelegateCommand<object> FeedbackProblemsCommand { get; set; }
        /// <summary>
        /// 喜欢命令
        /// </summary>
        public DelegateCommand<object> FeedbackLikeCommand { get; set; }
        /// <summary>
        /// 收藏命令
        /// </summary>
        public DelegateCommand<object> FavoriteCommand { get; set; }
        /// <summary>
        /// 添加所选播放命令
        /// </summary>
        public DelegateCommand<object> AddToMovielistCommand { get; set; }
        /// <summary>
        /// 下载命令
        /// </summary>
        public DelegateCommand<object> DownloadCommand { get; set; }
        /// <summary>
        /// 评论命令
        /// </summary>
        public DelegateCommand<object> CommentCommand { get; set; }
        /// <summary>
        /// 语言选择命令
        /// </summary>
        public DelegateCommand<object> LangSelectCommand { get; set; }
        /// <summary>
        /// 分享命令
        /// </summary>
        public DelegateCommand<object> DetailsShareCommand { get; set; }
        /// <summary>
        /// 详情导航命令
        /// </summary>
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        /// <summary>
        /// Episode分组命令
        /// </summary>
        public DelegateCommand<object> EpisodeFindCommand { get; set; }
        /// <summary>
        /// Episode喜欢命令
        /// </summary>
        public DelegateCommand<object> EpisodeLikeCommand { get; set; }
        /// <summary>
        /// Episode不喜欢命令
        /// </summary>
        public DelegateCommand<object> EpisodeDisLikeCommand { get; set; }
        /// <summary>
        /// Episode播放命令
        /// </summary>
        public DelegateCommand<object> EpisodePlayCommand { get; set; }
        /// <summary>
        /// 观看计划命令
        /// </summary>
        public DelegateCommand<object> WatchPlanCommand { get; set; }
        /// <summary>
        /// 更多演员命令
        /// </summary>
        public DelegateCommand<object> MoreActorCommand { get; set; }
        /// <summary>
        /// 播放库的更多命令
        /// </summary>
        public DelegateCommand<object> MovielistsMoreCommand { get; set; }
        /// <summary>
        /// 已看命令
        /// </summary>
        public DelegateCommand<object> MovieWachedCommand { get; set; }
        /// <summary>
        /// 播放滑块命令
        /// </summary>
        public DelegateCommand<object> MovieSliderCommand { get; set; }
        /// <summary>
        /// Episode分页命令
        /// </summary>
        public DelegateCommand<object> EpisodePageCommand { get; set; }
        #endregion

        #region 实现
        /// <summary>
        /// 是否导航到一个现有对象
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        /// <summary>
        /// 导航离开
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }

        /// <summary>
        /// 导航至
        /// </summary>
        /// <param name="navigationContext"></param>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            int id = 0;
            string poster = string.Empty;
            string banner_mini = string.Empty;

            // The navigation value may be an FTDetailModel, an MTDetailModel or a string id;
            // anything else leaves id at 0 and the images empty.
            if (navigationContext.Parameters.GetValue<object>("value") is FTDetailModel value)
            {
                // For an FTDetailModel with a non-zero type the id is carried as text in url, and
                // a url that does not parse leaves id at 0; with type 0 the id field is used
                // directly.
                if (value.type != 0)
                    int.TryParse(value.url, out id);
                else
                    id = value.id;
                poster = value.poster;
                banner_mini = value.banner_mini;
            } 
            else if (navigationContext.Parameters.GetValue<object>("value") is MTDetailModel data) 
            {
                id = data.id;
                poster = data.poster;
                banner_mini = data.banner_mini;
            }
            else if (navigationContext.Parameters.GetValue<object>("value") is string value2) 
            { 
                int.TryParse(value2, out id);
            }

            // Navigating again to the show already loaded keeps the current data, filter and lists
            // instead of reloading; with no detail yet the null comparison is false and loading
            // proceeds.
            if (MTDetail?.id == id) return;

            // Sends the view 0.0 under "SViewer" before any content of the new show is set.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "SViewer", 0.0 } }));

            // New paging state and no episode groups, so nothing from the previous show carries
            // over into the page being built.
            Loading = new LoadingMoreModel();
            EpisodeGroup = null;
            // Placeholder detail flagged IsSkeletonScreen, with the known id, poster, banner and
            // eight placeholder playlists, so the page has shape while requests run.
            // Enumerable.Repeat puts the same instance in every slot.
            MTDetail = new MTDetailModel() { 
                id = id, 
                box_type = 2, 
                IsSkeletonScreen = true, 
                poster=poster,
                banner_mini=banner_mini,
                playlists = Enumerable.Repeat(new PlaylistDetailModel() { IsSkeletonScreen = true }, 8).ToList()};
            
            // Six placeholder episodes and fifteen placeholder actors follow the same pattern;
            // each list is replaced when its request completes.
            EpisodeLst = Enumerable.Repeat(new EpisodeItem() { IsSkeletonScreen = true }, 6).ToList();
            Actors = Enumerable.Repeat(new ActorModel() { IsSkeletonScreen = true }, 15).ToList();

            //执行加载演员任务
            MbpInterface.MovieTV_actorAsync(MTDetail.box_type, id, 1, 20).ContinueWith(task =>
            {
                // Actors are requested as page 1 of 20, and this continuation runs off the UI
                // thread, setting properties directly. Entries with actor_id 0 are dropped. More
                // than 15 left sets ActorsMore and keeps 14; example: 18 actors show 14 with the
                // flag set, exactly 15 show all 15. A failed parse sets Actors to null, removing
                // the placeholders.
                List<ActorModel> lst = IFHandle.Analyze<List<ActorModel>>(task.Result,out _,"");
                if (lst != null)
                {
                    lst = lst.Where((d) => d.actor_id != 0).ToList();
                    if (lst.Count > 15)
                    {
                        ActorsMore = true;
                        Actors = lst.Take(14).ToList();
                    }
                    else
                    {
                        Actors = lst;
                    }
                }
                else
                {
                    Actors = null;
                }
            });

            // The detail language comes from the country entry currently selected in settings.
            Lang = App.GlobalVariable.SettingConstant.Country[App.GlobalVariable.SettingConstant.CountryIndex].Value;
            //执行加载详情任务
            MTDetailModel mTDetailModel = IFHandle.Analyze<MTDetailModel>(await MbpInterface.MovieTV_detailAsync(2, id, Lang,1), out CodeMsgModel msg);
            // On success the placeholder detail is replaced; msg is read only in the failure
            // branch.
            if (mTDetailModel != null)
            {
                MTDetail = mTDetailModel;
                // Episodes are sorted and grouped before the filter is applied, because
                // FindAnchorEpisode falls back to the first episode of this sorted list.
                BindEpisodeListFromDetail();
                //详情不含当前语言时回落到英文
                if (!MTDetail.language.Any(x => x.lang.Equals(Lang))) Lang = "en";
                // If the filter switches to a year, or to a season the loaded list does not
                // contain, EpisodeFindCommand replaces MTDetail.episode after a loading dialog and
                // relinks downloads on its own.
                ApplyEpisodeFilterOnDetailLoad();

                //执行任务
                SyncEpisodeDownloadItems();

                // The remaining requests start without being awaited; each continuation writes its
                // own property or MTDetail field off the UI thread. A failed parse or a count of 0
                // sets Comment_count to 0.
                MbpInterface.Comment_countAsync(MTDetail).ContinueWith(task =>
                {
                    MovielistItem movielistItem = IFHandle.Analyze<MovielistItem>(task.Result,out _,"");
                    if(movielistItem != null && movielistItem.count > 0)
                    {
                        MTDetail.Comment_count = movielistItem.count;
                    }
                    else
                    {
                        MTDetail.Comment_count = 0;
                    }
                });
                // Feedback types are replaced only on a successful parse, so a previous list stays
                // on failure.
                MbpInterface.Movie_feedback_typeAsync().ContinueWith(task =>
                {
                    List<FeedbackTypeItemModel> lst = IFHandle.Analyze<List<FeedbackTypeItemModel>>(task.Result, out _, "");
                    if (lst != null)
                    {
                        FeedbackTypeItems = lst;
                    }
                });
                // First page, 20 per page, of the user's own playlists; the pre-increment advances
                // the counter of the freshly created LoadingMoreModel, so ExecuteMovielistsMore
                // continues from the following page.
                MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage, pageSize: 20).ContinueWith((t) =>
                {
                    List<PlaylistDetailModel> data = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result,out _,"");
                    if(data != null)
                    {
                        PlaylistsItems = new ObservableCollection<PlaylistDetailModel>(data);
                    }
                });

                // Replaces the eight placeholder playlists with the show's playlists; a failed
                // parse sets null, clearing them.
                MbpInterface.TV_detail_playlistAsync(id).ContinueWith(task =>
                {
                    List<PlaylistDetailModel> list = IFHandle.Analyze<MTDetailModel>(task.Result,out _,"")?.playlist;
                    MTDetail.playlists = list!=null ? list:null;
                });

                // Watch progress is passed through WatchingCountModel.Episode_progress_listUpdate
                // before becoming Waiting; on failure Waiting keeps its previous value.
                MbpInterface.User_watched_plan_episode_listAsync(MTDetail.id).ContinueWith(t =>
                {
                    MTDetailWaitingModel newData = IFHandle.Analyze<MTDetailWaitingModel>(t.Result, out _, "");
                    if (newData != null)
                    {
                        WatchingCountModel.Episode_progress_listUpdate(newData);
                        Waiting = newData;
                    }
                });

            }
            else
            { 
                // When the detail cannot be parsed, a tooltip shows the server message unless
                // IFHandle.ShouldSuppressAuthErrorToast says this code and text should stay quiet,
                // and the main window is asked to go back.
                if(!IFHandle.ShouldSuppressAuthErrorToast(msg.code,msg.msg)) _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } }, null);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                    {
                        { PrismManager.MainViewRegionName, "GoBack"}
                    }));
            }    
        }

        /// <summary>
        /// 持久化剧集筛选（时间维度）；返回至详情页时可恢复「年/未释出」筛选态。
        /// </summary>
        void PersistPendingFilter()
        {
            // Nothing is saved without a loaded show. In season mode the year is stored as 0, so
            // only year mode carries a year into the store.
            if (MTDetail == null) return;
            TvEpisodeFilterStore.Save(MTDetail.id, _pendingYearMode, _pendingYearMode ? _pendingYear : 0);
        }

        /// <summary>
        /// 按顺序排列剧集，超过30集时分页分组。
        /// </summary>
        void BindEpisodeListFromDetail()
        {
            // With no episodes the list becomes empty rather than null and groups are cleared.
            if (MTDetail.episode == null) { EpisodeLst = new List<EpisodeItem>(); EpisodeGroup = null; return; }
            // Sorts by episode number only, descending when Order is set, and writes the sorted
            // list back so ExecuteEpisodePage slices the same order that is shown.
            var ep = Order ? MTDetail.episode.OrderByDescending(x => x.episode).ToList() : MTDetail.episode.OrderBy(x => x.episode).ToList();
            MTDetail.episode = ep;
            if (ep.Count >= 30)
            {
                EpisodeLst = ep.Take(30).ToList();
                var group = new List<EpisodeGroupingModel>();
                // The group count is the ceiling of Count / 30. Example: 65 episodes give 2 + 1 =
                // 3 groups, 1–30, 31–60 and 61–90, and the last End is then cut to 65. Exactly 30
                // episodes give one group 1–30, so the group control still appears.
                for (int i = 0; i < ep.Count / 30 + (ep.Count % 30 > 0 ? 1 : 0); i++)
                    group.Add(new EpisodeGroupingModel() { Start = i * 30 + 1, End = (i + 1) * 30 });
                // The first group is selected because EpisodeLst holds the first 30 episodes.
                group.First().IsSelected = true;
                group.Last().End = ep.Count;
                EpisodeGroup = group;
            }
            else
            {
                EpisodeLst = ep;
                EpisodeGroup = null;
            }
        }

        /// <summary>
        /// 应用年/季筛选锚点：验证缓存年、按集补年、或显示首季。
        /// </summary>
        void ApplyEpisodeFilterOnDetailLoad()
        {
            // Three sources are tried in order: a cached year the show still offers (selection
            // only, no fetch); a saved year the store accepts for this show's years and anchor
            // episode (selection plus fetch); otherwise the anchor's season.
            var anchor = FindAnchorEpisode(MTDetail);
            var saved = TvEpisodeFilterStore.TryGet(MTDetail.id);
            var cachedYear = TvEpisodeFilterStore.TryGetCachedYear(MTDetail.id);

            // The cached year counts only while it appears in MTDetail.years; a show without a
            // year list skips this step.
            if (cachedYear.HasValue && MTDetail.years != null && MTDetail.years.Contains(cachedYear.Value))
            {
                ApplyYearFilterUi(cachedYear.Value);
                return;
            }

            // Unlike the cached case, this also fetches the episodes of the saved year through
            // EpisodeFindCommand.
            if (TvEpisodeFilterStore.ShouldApplyYearFilter(saved, MTDetail.years, anchor))
            {
                ApplyYearFilterUi(saved.Year);
                EpisodeFindCommand.Execute(saved.Year);
                return;
            }

            // Uses the anchor's season when positive, otherwise the first listed episode's season,
            // otherwise 0. Example: history at season 2 gives 2; no history and a list starting
            // with season 1 gives 1.
            var season = anchor != null && anchor.season > 0 ? anchor.season : MTDetail.episode?.FirstOrDefault()?.season ?? 0;
            // With no usable season the filter fields fall back to season mode, so a later
            // PersistPendingFilter stores no year.
            if (season <= 0)
            {
                _pendingYearMode = false;
                _pendingYear = 0;
                return;
            }
            ApplySeasonFilterUi(season);
            // Fetches only when the loaded list has no episode of that season; a list that already
            // holds it is kept as loaded.
            if (MTDetail.episode == null || !MTDetail.episode.Any(x => x.season == season))
                EpisodeFindCommand.Execute(season);
        }

        void ApplyYearFilterUi(int year)
        {
            _pendingYearMode = true;
            _pendingYear = year;
            // -1 under "LstSeason" clears the view's season selection; the year list is selected
            // only when the year is found in MTDetail.years.
            PublishDetailView(new Dictionary<string, object>() { { "LstSeason", -1 } });
            var flag = MTDetail.years?.IndexOf(year) ?? -1;
            if (flag >= 0)
                PublishDetailView(new Dictionary<string, object>() { { "LstYears", flag } });
            // Label shown above the episodes, for example "Year 2019", or "Unreleased" for -1.
            Classification = year == -1 ? "Unreleased" : $"Year {year}";
        }

        void ApplySeasonFilterUi(int season)
        {
            _pendingYearMode = false;
            _pendingYear = 0;
            // Clears the year selection, then looks up the season's position in MTDetail.season.
            // If it is not listed, the index falls back to season − 1 clamped to the list: season
            // 3 with seasons [1, 2] gives 2, which is past the end, so 0. With no season list the
            // index stays season − 1.
            PublishDetailView(new Dictionary<string, object>() { { "LstYears", -1 } });
            var seasonIndex = MTDetail.season?.IndexOf(season) ?? -1;
            if (seasonIndex < 0)
            {
                seasonIndex = Math.Max(0, season - 1);
                if (MTDetail.season != null && seasonIndex >= MTDetail.season.Count)
                    seasonIndex = 0;
            }
            PublishDetailView(new Dictionary<string, object>() { { "LstSeason", seasonIndex } });
            // Label such as "Season 2/5", using the last entry of MTDetail.season as the total.
            Classification = $"Season {season}/{MTDetail.season?.Last()}";
        }

        /// <summary>
        /// 按 MTDetail.episode 与下载库对齐下载项。
        /// </summary>
        void SyncEpisodeDownloadItems()
        {
            // The download store is read once per call. Each episode is linked to the first store
            // entry whose Episode id equals its own, and episodes without one are unlinked, so
            // afterwards every link matches the store.
            var items = App.Context.DownloadLstGet();
            var matchedEpisodes = MTDetail.episode?.Where(x => items.Any(y => y.Episode?.id == x.id)) ?? new List<EpisodeItem>();
            foreach (var episodeItem in matchedEpisodes)
                episodeItem.DownloadItem = items.First(x => x.Episode?.id == episodeItem.id);

            if (MTDetail.episode != null)
            {
                foreach (var episodeItem in MTDetail.episode)
                {
                    if (!items.Any(y => y.Episode?.id == episodeItem.id))
                        episodeItem.DownloadItem = null;
                }
            }
        }

        /// <summary>
        /// 播放返回后立即更新观看进度，避免被角标刷新（未等接口）冲掉。
        /// </summary>
        async Task SyncDetailAfterPlaybackAsync(EpisodeItem playedEpisode)
        {
            // Refetches the whole detail after playback; a failed parse leaves the page as it was.
            if (MTDetail == null) return;
            var json = await MbpInterface.MovieTV_detailAsync(2, MTDetail.id, Lang, 1);
            var fresh = IFHandle.Analyze<MTDetailModel>(json, out _, "");
            if (fresh == null) return;

            // Model updates and rebinding run on the UI thread, so property notifications and view
            // messages come from that thread.
            await RunOnUiAsync(() =>
            {
                MTDetail.history = fresh.history;
                if (fresh.episode != null)
                    MTDetail.episode = fresh.episode;

                if (playedEpisode != null && MTDetail.episode != null)
                {
                    var apiEp = fresh.episode?.FirstOrDefault(x =>
                        x.season == playedEpisode.season && x.episode == playedEpisode.episode);
                    var localEp = MTDetail.episode.FirstOrDefault(x =>
                        x.season == playedEpisode.season && x.episode == playedEpisode.episode);
                    if (apiEp != null && localEp != null)
                        localEp.play_progress = apiEp.play_progress;
                }
                // The played episode is written into history so FindAnchorEpisode, run by
                // ApplyEpisodeFilterOnDetailLoad below, anchors the filter on it; a season of 0
                // keeps the fetched history.
                if (playedEpisode != null && playedEpisode.season > 0)
                {
                    MTDetail.history ??= new History();
                    MTDetail.history.season = playedEpisode.season;
                    MTDetail.history.episode = playedEpisode.episode;
                }

                // Same sequence as a language switch: sort and group, relink downloads, then
                // restore the filter from the updated history.
                BindEpisodeListFromDetail();
                SyncEpisodeDownloadItems();
                ApplyEpisodeFilterOnDetailLoad();
            });
        }

        static Task RunOnUiAsync(System.Action action)
        {
            // Runs the action inline when there is no application dispatcher or the caller is
            // already on its thread; otherwise queues it and returns the dispatcher operation's
            // task, so the caller can await completion.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        void PublishDetailView(Dictionary<string, object> payload)
        {
            // Same thread check, but the cross-thread path uses Invoke and blocks until the
            // message has been published on the UI thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.TVDetailView, payload));
                return;
            }
            dispatcher.Invoke(() =>
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.TVDetailView, payload)));
        }

        /// <summary>
        /// 剧集时间维度锚点：优先 history 指向的集，否则首集。
        /// </summary>
        static EpisodeItem FindAnchorEpisode(MTDetailModel detail)
        {
            // Null history or a season of 0 skips to the first episode. A history pointing at an
            // episode not in the loaded list yields a new EpisodeItem carrying history's season,
            // episode and release timestamp, so an anchor exists even when another season or year
            // is loaded.
            if (detail.history?.season > 0)
            {
                var hit = detail.episode?.FirstOrDefault(x =>
                    x.season == detail.history.season && x.episode == detail.history.episode);
                if (hit != null) return hit;
                return new EpisodeItem
                {
                    season = detail.history.season,
                    episode = detail.history.episode,
                    released_timestamp = detail.history.released_timestamp
                };
            }
            // Null when there are no episodes.
            return detail.episode?.FirstOrDefault();
        }

        /// <summary>
        /// 消息接收
        /// </summary>
        /// <param name="message"></param>
        async void OnMessageReceived(KeyDictionary message)
        {
            // Keys are tested in order and only the first matching branch runs, so a message
            // carrying DetailLoadCommand ignores any other keys.
            if (message.Value != null)
            {
                //加载命令
                if (message.Value.ContainsKey("DetailLoadCommand"))
                {
                    // Actors and playlists open their detail pages like NavigateDetailCommand,
                    // without the drag check; an episode is handed to EpisodePlayCommand.
                    if (message.Value["DetailLoadCommand"] is ActorModel actorModel)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            {PrismManager.MainViewRegionName,PrismManager.ActorDetailView},{"value",actorModel}
                        }));
                    }
                    else if (message.Value["DetailLoadCommand"] is PlaylistDetailModel playlistDetailModel)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            {PrismManager.MainViewRegionName,PrismManager.PlaylistDetailView},{"value",playlistDetailModel}
                        }));
                    }
                    else if (message.Value["DetailLoadCommand"] is EpisodeItem item)
                    {
                        EpisodePlayCommand?.Execute(item);
                    }
                }
                else if (message.Value.ContainsKey("Refresh"))
                {
                    // The Refresh value is expected to be the played episode; anything else
                    // becomes null, which skips the progress and history updates. Unwrap makes
                    // this await cover the whole asynchronous refresh, not only its start on the
                    // dispatcher.
                    var played = message.Value.GetValueOrDefault("Refresh") as EpisodeItem;
                    await System.Windows.Application.Current.Dispatcher
                        .InvokeAsync(() => SyncDetailAfterPlaybackAsync(played)).Task.Unwrap();
                }
                //移除item
                else if (message.Value.ContainsKey("ClearDownloadItem")|| message.Value.ContainsKey("ClearEpisodeDownloadItem"))
                {
                    // Values that are not boxed ints become null. Nothing happens unless
                    // ClearDownloadItem equals the id of the show on this page.
                    int? id = (message.Value.ContainsKey("ClearDownloadItem") ? message.Value["ClearDownloadItem"] : null) as int?;
                    int? episodeId = (message.Value.ContainsKey("ClearEpisodeDownloadItem") ? message.Value["ClearEpisodeDownloadItem"] : null) as int?;

                    if(id != null && id == MTDetail?.id)
                    {
                        var data =  App.Context.DownloadLstGet();
                        // With an episode id, only that episode is unlinked, and only if the store
                        // no longer holds its entry; the loop stops at the first id match.
                        if(episodeId != null)
                        {
                            if (MTDetail.episode != null)
                            {
                                foreach (var item in MTDetail.episode)
                                {
                                    if (item.id == episodeId)
                                    {
                                        if (data.FirstOrDefault(x => x.Episode?.id == item.id) == null) item.DownloadItem = null;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without an episode id, every linked episode whose store entry is
                            // gone is unlinked.
                            if (MTDetail.episode != null)
                            {
                                foreach (var item in MTDetail.episode)
                                {
                                    if (item.DownloadItem != null && data.FirstOrDefault(x => x.Episode?.id == item.id) == null)
                                    {
                                        item.DownloadItem = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 计划观看更新
        /// </summary>
        void PlanWatchUpdate()
        {
            // Runs after a watched-state change, with its continuation off the UI thread. Waiting
            // is not replaced: last_episode and every episode's over flag are copied into the
            // existing object by position, pairing season i and episode j in both lists, and the
            // progress update runs again.
            MbpInterface.User_watched_plan_episode_listAsync(MTDetail.id).ContinueWith(t =>
            {
                MTDetailWaitingModel newData = IFHandle.Analyze<MTDetailWaitingModel>(t.Result, out _, "");
                if (newData != null)
                {
                    Waiting.last_episode = newData.last_episode;
                    //数据操作
                    if (Waiting.episode_progress_list != null && newData.episode_progress_list != null)
                    {
                        for (int i = 0; i < Waiting.episode_progress_list.Count; i++)
                        {
                            for (int j = 0; j < Waiting.episode_progress_list[i].episode_list.Count; j++)
                            {
                                Waiting.episode_progress_list[i].episode_list[j].over = newData.episode_progress_list[i].episode_list[j].over;
                            }
                        }
                        WatchingCountModel.Episode_progress_listUpdate(Waiting);
                    }

                }

                // A second request refetches the detail only to copy plan_watched; it starts
                // whether or not the progress parse succeeded.
                MbpInterface.MovieTV_detailAsync(2, MTDetail.id, Lang,1).ContinueWith(n =>
                {
                    MTDetailModel detailData = IFHandle.Analyze<MTDetailModel>(n.Result, out _, "");
                    if (detailData != null)
                    {
                        MTDetail.plan_watched = detailData.plan_watched;

                    }
                });
            });
        }
        #endregion

        #region 命令实际
        /// <summary>
        /// 关闭实际
        /// </summary>
        void ExecuteClose()
        {
            // Asks the main window to go back in its main region.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                {
                    { PrismManager.MainViewRegionName, "GoBack"}
                }));
        }
        /// <summary>
        /// 播放实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteContinuePlay(object p)
        {
            // Saves the filter before playback opens, so returning to this show can restore it.
            PersistPendingFilter();
            var parameters = new DialogParameters();
            parameters.Add("downloadurl", null);
            parameters.Add("MTDetail", MTDetail);
            // LoadingView receives the detail without an Episode; on Yes it returns MTDetail,
            // Episode and QualityLst, which are forwarded to the player.
            _dialog.ShowDialog(PrismManager.LoadingView, parameters, (arg) =>
            {
                if (arg.Result == ButtonResult.Yes)
                {
                    if (arg.Parameters is DialogParameters pr)
                    {
                        MTDetailModel mTDetail = pr.GetValue<MTDetailModel>("MTDetail");
                        EpisodeItem episode = pr.GetValue<EpisodeItem>("Episode");
                        QualityLstModel qualityLst = pr.GetValue<QualityLstModel>("QualityLst");

                        // Any existing player is told to close first; then a new player window is
                        // created, given this region manager and brought to the foreground, and
                        // only after that is MediaPlay published with the detail, episode and
                        // quality list.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null } }));

                        var window = PlayerWindowFactory.Create(_container);
                        Prism.Regions.RegionManager.SetRegionManager(window, _regionManager);
                        HandyControl.Tools.WindowHelper.SetWindowToForeground(window);
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                            {
                                { "MediaPlay", null },
                                { "MTDetail", mTDetail },
                                { "Episode", episode },
                                { "QualityLst", qualityLst }
                            }));
                    }
                }
            });
        }
        /// <summary>
        /// 反馈问题实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteFeedbackProblems(object p)
        {
            if (p is FeedbackTypeItemModel item)
            {
                // Feedback type 0 asks for free text in DetailFeedbackView and sends it with type
                // 0; other types send their stored remarks. Responses are not read.
                if (item.ftid == 0)
                {
                    _dialog.ShowDialog(PrismManager.DetailFeedbackView, new DialogParameters() { { "Title", "problems" } }, async (arg) =>
                    {
                        if (arg.Result == ButtonResult.Yes)
                        {
                            string value = arg.Parameters.GetValue<string>("value");
                            var result = await MbpInterface.Movie_feedbackAsync(0, MTDetail.box_type, MTDetail.id, value);
                        }
                    });
                }
                else //常用问题反馈命令
                {
                    var result = await MbpInterface.Movie_feedbackAsync(item.ftid, MTDetail.box_type, MTDetail.id, item.remarks);
                }
            }
        }
        /// <summary>
        /// 喜欢反馈实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteFeedbackLike(object p)
        {
            int like_status;
            // The parameter is parsed as an int and toggles against the current status. Example:
            // like_status 1 with parameter "1" sends 0, clearing it; parameter "2" sends 2.
            if (MTDetail.like_status == int.Parse($"{p}")) like_status = 0;
            else like_status = int.Parse($"{p}");
            // Counts and status change only after the server answers with a detail; otherwise the
            // message is shown.
            MTDetailModel data = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(MTDetail.box_type, MTDetail.id, like_status), out var msg, "");
            if (data != null)
            {
                MTDetail.like_status = like_status;
                MTDetail.like_total = data.like_total;
                MTDetail.dislike_total = data.dislike_total;
            }
            else
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });
            }
        }
        /// <summary>
        /// 收藏实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteFavorite(object p)
        {
            // The flag flips before the request, and "del" or "add" is chosen from the new value;
            // the response is not read.
            MTDetail.is_collect = (MTDetail.is_collect == 0) ? 1 : 0;
            await MbpInterface.Movie_collectAsync((MTDetail.is_collect == 0) ? "del" : "add", null, [MTDetail.id]);
        }
        /// <summary>
        /// 添加播放实际
        /// </summary>
        /// <param name="p"></param>
        async void  ExecuteAddToMovielist(object p)
        {
            if (p is PlaylistDetailModel item)
            {
                // Closes the playlist popup before the request.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "PopupMovielist", false } }));

                // The tooltip shows the server message whatever the outcome of the add.
                IFHandle.Analyze<object>(await MbpInterface.Playlists_video_addAsync(item.lid, MTDetail.id, MTDetail.box_type), out var msg, "");
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });

                //刷新播放库
                Loading = new LoadingMoreModel();
                // Paging restarts: a new LoadingMoreModel, and its first page replaces
                // PlaylistsItems.
                MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage, pageSize: 20).ContinueWith(t =>
                {
                    List<PlaylistDetailModel> data = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out _, "");
                    if (data != null)
                    {
                        PlaylistsItems = new ObservableCollection<PlaylistDetailModel>(data);
                    }
                });
            }
            //创建清单
            else if (p is string)
            {
                // A string parameter opens the new-playlist dialog; on Yes a playlist with the
                // entered title is created holding this show, the message is shown and playlists
                // reload from page 1.
                _dialog.ShowDialog(PrismManager.DetailNewPlaylistView, new DialogParameters() { { "Title", "New Playlist" } }, async (arg) =>
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(await MbpInterface.PlaylistsAsync(arg.Parameters.GetValue<string>("value"), [new() { box_type = MTDetail.box_type, mid = MTDetail.id }]), out var msg, "");
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });

                        //刷新播放库
                        Loading = new LoadingMoreModel();
                        MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage, pageSize: 20).ContinueWith(t =>
                        {
                            List<PlaylistDetailModel> data = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out _, "");
                            if (data != null)
                            {
                                PlaylistsItems = new ObservableCollection<PlaylistDetailModel>(data);
                            }
                        });
                    }
                });
            }
        }
        /// <summary>
        /// 下载实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteDownload(object p)
        {
            if (p is EpisodeItem item)
            {
                // Only episodes with code_file 1 can be downloaded; others show "No Resources".
                if (item.code_file != 1)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = 0, msg = "No Resources" } } });
                    return;
                }
                //从数据库获取一个匹配的项
                var lst = App.Context.DownloadLstGet();
                // Looks up the store entry for this episode. A local link whose entry is no longer
                // in the store is cleared first, so the test below treats the episode as not
                // downloading.
                EntityDownloadItem existingDownloadItem = lst.FirstOrDefault(x => x.Episode?.id == item.id);

                //本地DownloadItem在数据库中已被删除时，清空item的DownloadItem
                if (item.DownloadItem != null && existingDownloadItem == null) item.DownloadItem = null;

                //item的DownloadItem为空或者数据库中没有相同的对象
                if (item.DownloadItem == null || existingDownloadItem == null)
                {
                    //选择窗口
                    _dialog.ShowDialog(PrismManager.DetailDownloadView, new DialogParameters() {
                        { "MTDetail", MTDetail }, {"Episode",item }
                    }, arg =>
                    {
                        // On Yes with a chosen quality, a new entity ties detail, episode and
                        // quality together; it is linked to the episode and added to the store
                        // before the download starts.
                        if (arg.Result == ButtonResult.Yes)
                        {
                            var qualityItem = arg.Parameters.GetValue<QualityItemModel>("value");
                            if(qualityItem != null)
                            {
                                var newDownloadtem = new EntityDownloadItem()
                                { MTDetail = MTDetail, Episode = item, QualityItem= qualityItem };

                                item.DownloadItem = newDownloadtem;
                                //添加数据库
                                App.Context.DownloadAdd(newDownloadtem);
                                //开始下载
                                newDownloadtem.DownloadStart();
                            }
                        }
                    });
                }
                else
                {
                    // Reached only when both the link and the store entry exist; confirming
                    // unlinks the episode and removes the entry from the store.
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters() { { "value", "cancel download" } }, args =>
                    {
                        if(args.Result == ButtonResult.Yes)
                        {
                            item.DownloadItem = null;  

                            if (existingDownloadItem != null) 
                                App.Context.DownloadRemove(existingDownloadItem);

                        }
                    });

                }

            }
        }
        /// <summary>
        /// 评论实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteComment(object p)
        {

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                {
                    {PrismManager.MainViewRegionName,PrismManager.CommentLstView},{"value",MTDetail}
                }));
        }
        /// <summary>
        /// 语言选择实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteLangSelect(object p)
        {
            // The command receives the raw MouseButtonEventArgs; the clicked element's DataContext
            // must be a LanguageItem. Setting Handled stops the event from reaching further
            // handlers.
            if (p is MouseButtonEventArgs e)
            {
                if (e.OriginalSource is FrameworkElement element)
                {
                    if (element.DataContext is LanguageItem item)
                    {
                        e.Handled = true;
                        //关闭气泡
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "PopLangSelect", false } }));

                        //更新数据
                        if (!item.lang.Equals(Lang))
                        {
                            // Lang and MTDetail change only after the new language's detail
                            // parses, so a failed switch keeps the page in its old language and
                            // shows the server message.
                            MTDetailModel mTDetailModel = IFHandle.Analyze<MTDetailModel>(await MbpInterface.MovieTV_detailAsync(2, MTDetail.id, item.lang,1), out CodeMsgModel msg2);
                            if(mTDetailModel != null)
                            {
                                Lang = item.lang;
                                MTDetail = mTDetailModel;
                                BindEpisodeListFromDetail();
                                SyncEpisodeDownloadItems();
                                ApplyEpisodeFilterOnDetailLoad();
                            }
                            else
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg2 } });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 分享实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteDetailsShare(object p)
        {
            // Closes the "PopMore" popup before requesting the share link.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "PopMore", false } }));

            // Only msg is used; a code of 1 replaces its text with the clipboard message before
            // the tooltip shows.
            IFHandle.Analyze<Trailer_url_arrItem>(await MbpInterface.Share_urlAsync(MTDetail.id, "tv"), out CodeMsgModel msg);
            if (msg.code == 1)
                msg.msg = "The sharing link has been copied into the clipboard";

            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });

            if (msg.data is Trailer_url_arrItem item)
            {
                // Any exception from setting the clipboard is swallowed, so the tooltip already
                // shown stands.
                try
                {
                    System.Windows.Clipboard.SetText(item.url);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// 分集切换
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteEpisodeFind(object p)
        {
            // Only an int fetches episodes; any other parameter skips to the re-sort below and
            // reorders the current list.
            if (p is int SorY)
            {
                Task<string> task;
                //SorY不大于100就是季，否则是年 (-1)是未播先提醒的情况
                if (SorY > 100 || SorY == -1)
                {
                    // Values above 100 and -1 are years, -1 meaning not-yet-released episodes;
                    // everything else is a season. Example: 2019 filters by year, 3 by season 3.
                    _pendingYearMode = true;
                    _pendingYear = SorY;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>()
                        {
                            {"LstSeason",-1}
                        }));

                    // The year list is selected only when the value is found in MTDetail.years.
                    var flag = MTDetail.years?.IndexOf(SorY) ?? -1;
                    if (flag >= 0)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>()
                        {
                            {"LstYears",flag}
                        }));
                    }

                    if (SorY != -1) Classification = $"Year {SorY}";
                    else Classification = $"Unreleased";


                    // The request starts now; LoadingView below waits for it.
                    task = MbpInterface.TV_episodeAsync(MTDetail.id, year: SorY, page: 1);
                }
                else
                {
                    _pendingYearMode = false;
                    _pendingYear = 0;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>()
                        {
                            {"LstYears",-1 }
                        }));

                    // The season list is selected only when the season is found in
                    // MTDetail.season.
                    var index = MTDetail.season?.IndexOf(SorY) ?? -1;
                    if (index >= 0)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                        new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>()
                        {
                            {"LstSeason",index }
                        }));
                    }

                    Classification = $"Season {SorY}/{MTDetail.season?.Last()}";
                    task = MbpInterface.TV_episodeAsync(MTDetail.id, SorY, page: 1);
                }
                await Task.Delay(100);
                // LoadingView runs the task and on Yes returns the raw response under "request".
                // Prism's ShowDialog is modal, so this callback has finished before the sorting
                // below runs.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", task } }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var data = IFHandle.Analyze<List<EpisodeItem>>(args.Parameters.GetValue<string>("request"), out var msg, "");
                        if (data != null)
                        {
                            // The fetched episodes replace the list and are relinked to the
                            // download store as in SyncEpisodeDownloadItems; on a failed parse the
                            // old list stays and the message is shown.
                            MTDetail.episode = data;
                            var items = App.Context.DownloadLstGet();
                            foreach (var episodeItem in MTDetail.episode.Where(x => items.Any(y => y.Episode?.id == x.id)))
                                episodeItem.DownloadItem = items.First(x => x.Episode?.id == episodeItem.id);
                            foreach (var episodeItem in MTDetail.episode)
                            {
                                if (!items.Any(y => y.Episode?.id == episodeItem.id))
                                    episodeItem.DownloadItem = null;
                            }
                        }
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });
                    }
                });
            }
            //排序按钮
            MTDetail.episode = Order ? MTDetail.episode?.OrderByDescending(x => x.episode).ToList() : MTDetail.episode?.OrderBy(x => x.episode).ToList();
            // Grouping repeats BindEpisodeListFromDetail: 30 per page, with the last group ending
            // at the episode count; a null list leaves EpisodeLst unchanged and no groups.
            EpisodeGroup = null;
            if (MTDetail.episode != null)
            {
                if (MTDetail.episode.Count >= 30)
                {
                    EpisodeLst = MTDetail.episode.Take(30).ToList();
                    var group = new List<EpisodeGroupingModel>();
                    for (int i = 0; i < MTDetail.episode.Count / 30 + (MTDetail.episode.Count % 30 > 0 ? 1 : 0); i++)
                        group.Add(new EpisodeGroupingModel() { Start = i * 30 + 1, End = (i + 1) * 30 });
                    group.First().IsSelected = true;
                    group.Last().End = MTDetail.episode.Count;
                    EpisodeGroup = group;
                }
                else
                    EpisodeLst = MTDetail.episode;
            }
            // Closes the "TbtnEpisode" toggle in the view.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailView, new Dictionary<string, object>() { { "TbtnEpisode", false } }));
        }
        /// <summary>
        /// Episode喜欢反馈实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteEpisodeLike(object p)
        {
            if (p is EpisodeItem item)
            {
                // Toggles like: 1 becomes 0 and anything else becomes 1, so a disliked episode (2)
                // turns liked. The item changes only after the server answers.
                int like_status = (item.like_status == 1) ? 0 : 1;
                MTDetailModel data = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(3, MTDetail.id, like_status, item.season, item.episode), out var msg, "");
                if (data != null)
                {
                    item.like_status = like_status;
                    item.like_total = data.like_total;
                    item.dislike_total = data.dislike_total;
                }
                else
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });
            }
        }

        /// <summary>
        /// Episode不喜欢反馈实际
        /// </summary>
        /// <param name="p"></param>
        async void ExecuteEpisodeDisLike(object p)
        {
            if (p is EpisodeItem item)
            {
                // Toggles dislike the same way: 2 becomes 0 and anything else becomes 2.
                int like_status = (item.like_status == 2) ? 0 : 2;

                MTDetailModel data = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(3, MTDetail.id, like_status, item.season, item.episode), out var msg, "");
                if (data != null)
                {
                    item.like_status = like_status;
                    item.like_total = data.like_total;
                    item.dislike_total = data.dislike_total;
                }
                else
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });

            }
        }

        /// <summary>
        /// Episode播放实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteEpisodePlay(object p)
        {
            if (p is EpisodeItem item)
            {
                // Only episodes with code_file 1 can play; others show "No Resources".
                if (item.code_file != 1)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", new CodeMsgModel() { code = 0, msg = "No Resources" } } });
                    return;
                }
                // Saves the filter so returning from playback can restore the same year or season.
                PersistPendingFilter();
                var parameters = new DialogParameters();
                parameters.Add("downloadurl", null);
                parameters.Add("MTDetail", MTDetail);
                parameters.Add("Episode", item);
                // Same flow as ExecuteContinuePlay, except the chosen episode goes to LoadingView.
                _dialog.ShowDialog(PrismManager.LoadingView, parameters, (arg) =>
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        if (arg.Parameters is DialogParameters pr)
                        {
                            MTDetailModel mTDetail = pr.GetValue<MTDetailModel>("MTDetail");
                            EpisodeItem episode = pr.GetValue<EpisodeItem>("Episode");
                            QualityLstModel qualityLst = pr.GetValue<QualityLstModel>("QualityLst");


                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null } }));

                            var window = PlayerWindowFactory.Create(_container);
                            Prism.Regions.RegionManager.SetRegionManager(window, _regionManager);
                            HandyControl.Tools.WindowHelper.SetWindowToForeground(window);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                                {
                                    { "MediaPlay", null },
                                    { "MTDetail", mTDetail },
                                    { "Episode", episode },
                                    { "QualityLst", qualityLst }
                                }));
                        }
                    }
                });
            }
        }
        /// <summary>
        /// 计划观看实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteWatchPlan(object p)
        {
            //按钮索引
            var index = int.Parse($"{p}");
            //如果点击的索引和目前进度索引相同取消计划观看
            if (index == MTDetail.plan_watched)
            {
                // Clicking the option already set removes the plan; on success plan_watched and
                // its mark time become null.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.User_watch_plan_delAsync(MTDetail.box_type, MTDetail.id) } }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                        if (msg.code == 1)
                        {
                            MTDetail.plan_watched = null;
                            MTDetail.plan_watched_mark_time = null;
                        }
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });
                    }
                });
            }
            else
            {
                // With no plan yet the add request runs, otherwise the mark request; both run
                // inside LoadingView.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task",
                    MTDetail.plan_watched == null ? MbpInterface.User_watch_plan_addAsync(MTDetail.box_type, MTDetail.id, index):
                    MbpInterface.User_watch_plan_markAsync(MTDetail.box_type, MTDetail.id, index) } }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                        if (msg.code == 1)
                        {
                            MTDetail.plan_watched = index;
                            // The mark time is seconds since the Unix epoch, taken from local now
                            // converted to UTC.
                            MTDetail.plan_watched_mark_time = (long)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds;
                        }
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } });
                    }
                });
            }
        }
        /// <summary>
        /// 更多演员实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteMoreActor(object p)
        {
            _dialog.ShowDialog(PrismManager.ActorView, new DialogParameters() { { "value", MTDetail } });
        }
        /// <summary>
        /// 播放库更多实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteMovielistsMore(object p)
        {
            // Loads the next page only when pages remain, the list is scrolled to the bottom or
            // has room, and no load is running.
            if (!Loading.IsLastPage)
            {
                if (UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    if (!Loading.IsLoading)
                    {
                        Loading.IsLoading = true;
                        MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage, pageSize: 20).ContinueWith(t =>
                        {
                            List<PlaylistDetailModel> lst = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out _, "");
                            if (lst != null)
                            {
                                // The continuation is off the UI thread, so items are added
                                // through the dispatcher. A page shorter than 20 marks the last
                                // page; example: 20 items leave paging open, 12 close it.
                                Application.Current.Dispatcher.Invoke(() => { PlaylistsItems.AddRange(lst); });

                                if (lst.Count < 20) Loading.IsLastPage = true;

                                Loading.IsLoading = false;
                            }
                        });
                    }
                }
            }
        }
        /// <summary>
        /// 已看实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteMovieWached(object p)
        {
            if (p is EpisodeItem dataitem)
            {
                // IsLoading stays set until the response; the request toggles the episode's over
                // flag between 1 and 0.
                Waiting.IsLoading = true;
                MbpInterface.TV_over_v2Async(dataitem.over == 1 ? 0 : 1, MTDetail.id, dataitem.season, dataitem.episode).ContinueWith(t =>
                {
                    // On success PlanWatchUpdate refreshes progress and plan; otherwise the server
                    // message is shown.
                    IFHandle.Analyze<object>(t.Result, out var msg, "");
                    // Off the UI thread here, so the tooltip opens through the dispatcher.
                    if (msg.code == 1) PlanWatchUpdate();
                    else Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } }));

                    Waiting.IsLoading = false;
                });
            }
        }
        /// <summary>
        /// 播放滑块实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteMovieSlider(object p)
        {
            // The slider value is a 1-based position within this season's episode list.
            if (p is SeasonProgressModel dataitem)
            {
                int index = 0;
                // end starts at the first episode and follows the latest watched episode up to and
                // including the current one.
                var end = dataitem.episode_list.First();
                foreach (var item in dataitem.episode_list)
                {
                    if (item.over == 1) end = item;
                    if (dataitem.SliderValue == ++index)
                    {
                        // Example: slider at 4 with episodes 1–3 watched and 4 not: the start is
                        // episode 1 of this season. If episode 4 is watched, the start is episode
                        // 4 itself. The target's season and episode are sent with it.
                        var sea = item.over == 0 ? dataitem.season : end.season;
                        var epi = item.over == 0 ? 1 : end.episode;
                        Waiting.IsLoading = true;
                        MbpInterface.TV_over_v2Async(1, MTDetail.id, sea, epi, item.season, item.episode, 1).ContinueWith(t =>
                        {
                            IFHandle.Analyze<object>(t.Result, out var msg, "");
                            // Off the UI thread here, so the tooltip opens through the dispatcher.
                            if (msg.code == 1) PlanWatchUpdate();
                            else Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } }));

                            Waiting.IsLoading = false;
                        });
                        break;
                    }
                }
            }
            else
            {
                // Without a season parameter the slider spans all seasons, counting positions
                // across every episode list in order.
                if (Waiting.episode_progress_list?.Count() > 0)
                {
                    int index = 0;
                    var end = Waiting.episode_progress_list.First().episode_list.First();
                    foreach (var item in Waiting.episode_progress_list)
                    {
                        foreach (var item2 in item.episode_list)
                        {
                            if (item2.over == 1) end = item2;
                            if (Waiting.SliderValue == ++index)
                            {
                                // An unwatched target starts from season 1 episode 1; a watched
                                // one from the latest watched episode reached so far.
                                var sea = item2.over == 0 ? 1 : end.season;
                                var epi = item2.over == 0 ? 1 : end.episode;
                                Waiting.IsLoading = true;
                                MbpInterface.TV_over_v2Async(1, MTDetail.id, sea, epi, item2.season, item2.episode, 0).ContinueWith(t =>
                                {
                                    IFHandle.Analyze<object>(t.Result, out var msg, "");
                                    // Off the UI thread here, so the tooltip opens through the dispatcher.
                                    if (msg.code == 1) PlanWatchUpdate();
                                    else Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", msg } }));

                                    Waiting.IsLoading = false;
                                });
                                break;
                            }
                        }
                    }
                }
            }


        }
        /// <summary>
        /// Episode分页实际
        /// </summary>
        /// <param name="p"></param>
        void ExecuteEpisodePage(object p)
        {
            if (p is EpisodeGroupingModel item)
            {
                // Range(Start − 1, End) takes zero-based indices Start − 1 up to End exclusive.
                // Example: group 31–60 takes indices 30 to 59, the 31st to 60th episodes of the
                // sorted list.
                EpisodeLst = MTDetail.episode.Take(new Range(item.Start - 1, item.End)).ToList();
            }
        }
        #endregion
    }
}
