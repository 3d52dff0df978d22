/*
 * Drives a movie detail page in a Prism WPF app. On each navigation it shows skeleton
 * placeholders, then loads the detail, actors, comment count, feedback types and the user's
 * playlists through MbpInterface. Its commands cover playing, liking, favoriting, downloading,
 * sharing, feedback, watch plans and language switching. MessageSentEvent carries messages both
 * ways: out to the main window (navigate or go back), the detail view (close popups) and the
 * player, and back in through OnMessageReceived. Most handlers read and change MTDetail in place,
 * and Loading tracks paging of the playlist list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels;

/// <summary>
/// Navigation target for the detail region. IsNavigationTarget returns true, so Prism reuses one
/// instance across navigations, which is why OnNavigatedTo compares the incoming id with the one
/// already loaded.
/// </summary>
class MovieDetailViewModel : BindableBase, INavigationAware
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    /// <summary>
    /// Container passed to PlayerWindowFactory.Create whenever a player window is opened.
    /// </summary>
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;

    public MovieDetailViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
    {
        _container          = container;
        _regionManager      = regionManager;
        _eventAggregator    = eventAggregator;
        _dialog             = dialog;

        // Receives only messages keyed for this view model. The handler runs on the publisher's
        // thread, and false means the aggregator holds this subscriber by a weak reference.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MovieDetailViewModel));

        CloseCommand = new DelegateCommand(OnBack);
        ContinuePlayCommand = new DelegateCommand<object>(OnContinuePlay);
        FeedbackProblemsCommand = new DelegateCommand<object>(OnFeedbackProblems);
        FeedbackLikeCommand = new DelegateCommand<object>(OnFeedbackLike);
        FavoriteCommand = new DelegateCommand<object>(OnFavorite);
        AddToMovielistCommand = new DelegateCommand<object>(OnAddToMovielist);
        DownloadCommand = new DelegateCommand<object>(OnDownload);
        CommentCommand = new DelegateCommand<object>(OnComment);
        LangSelectCommand = new DelegateCommand<object>(OnLangSelect);
        DetailsShareCommand = new DelegateCommand<object>(OnDetailsShare);

        // start is captured by the lambda below and shared between its two calls: a null parameter
        // records the pointer position at press, and a non-null item measures the movement since
        // then.
        Point start = default;
        NavigateDetailCommand = new DelegateCommand<object>(p =>
        {
            if (p == null)
            {
                start = Mouse.GetPosition(null);
                return;
            }
            var offset = Mouse.GetPosition(null) - start;
            // Only a movement under both system drag thresholds counts as a click, so dragging a
            // list does not open an item. For example, a 1-pixel move on each axis loads the item
            // when both thresholds exceed 1.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                DetailLoadCommand?.Execute(p);
            }
        });

        DetailLoadCommand = new DelegateCommand<object>(OnDetailLoad);
        DetailPlayCommand = new DelegateCommand<object>(OnDetailPlay);
        WatchPlanCommand = new DelegateCommand<object>(OnWatchPlan);
        MoreActorCommand = new DelegateCommand<object>(OnMoreActor);
        MovielistsMoreCommand = new DelegateCommand<object>(OnMovielistsMore);
    }

    #region ICommand
    public DelegateCommand CloseCommand { get; set; }
    public DelegateCommand<object> ContinuePlayCommand { get; set; }
    public DelegateCommand<object> FeedbackProblemsCommand { get; set; }
    public DelegateCommand<object> FeedbackLikeCommand { get; set; }
    public DelegateCommand<object> FavoriteCommand { get; set; }
    public DelegateCommand<object> AddToMovielistCommand { get; set; }
    public DelegateCommand<object> DownloadCommand { get; set; }
    public DelegateCommand<object> CommentCommand { get; set; }
    public DelegateCommand<object> LangSelectCommand { get; set; }
    public DelegateCommand<object> DetailsShareCommand { get; set; }
    public DelegateCommand<object> NavigateDetailCommand { get; set; }
    public DelegateCommand<object> DetailLoadCommand { get; set; }
    public DelegateCommand<object> DetailPlayCommand { get; set; }
    public DelegateCommand<object> WatchPlanCommand { get; set; }
    public DelegateCommand<object> MoreActorCommand { get; set; }
    public DelegateCommand<object> MovielistsMoreCommand { get; set; }
    #endregion

    #region 预载参数

    private string _lang;
    
    public string Lang { 
        get => _lang;
        set => SetProperty(ref _lang, value);
    }

    private MTDetailModel? _mTDetail;
    public MTDetailModel? MTDetail { 
        get => _mTDetail; 
        set => SetProperty(ref _mTDetail, value);
    }
    
    private List<ActorModel>? _actors;
    public List<ActorModel>? Actors { 
        get => _actors; 
        set => SetProperty(ref _actors, value);
    }

    private bool _actorsMore;
    public bool ActorsMore { 
        get => _actorsMore; 
        set => SetProperty(ref _actorsMore, value);
    }

    /// <summary>
    /// Replaced wholesale whenever paging restarts, and appended to by OnMovielistsMore.
    /// </summary>
    private ObservableCollection<PlaylistDetailModel>? _playlistsItems;
    /// <summary>
    /// 可能感兴趣的列表
    /// </summary>
    public ObservableCollection<PlaylistDetailModel>? PlaylistsItems { 
        get => _playlistsItems; 
        set => SetProperty(ref _playlistsItems, value);
    }
    
    /// <summary>
    /// Created on first read, so callers never get null. OnNavigatedTo and the playlist refresh
    /// paths replace it to restart paging.
    /// </summary>
    private LoadingMoreModel? _loading;
    public LoadingMoreModel Loading { 
        get { return _loading ?? (_loading = new()); }
        set => SetProperty(ref _loading, value);
    }

    /// <summary>
    /// 反馈类型
    /// </summary>
    private List<FeedbackTypeItemModel>? _feedbackTypeItems;
    public List<FeedbackTypeItemModel>? FeedbackTypeItems { 
        get => _feedbackTypeItems; 
        set => SetProperty(ref _feedbackTypeItems, value);
    }

    #endregion

    #region 导航

    /// <summary>
    /// 确定是否接受导航请求
    /// </summary>
    /// <param name="navigationContext"></param>
    /// <returns></returns>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    /// <summary>
    /// 导航走后
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>
    /// 导航到来时
    /// </summary>
    /// <param name="navigationContext"></param>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Resolves the movie id and poster from whichever object the caller passed as value. An
        // unparsable string or an unmatched type leaves id at 0 and poster empty.
        var id = 0;
        var poster = string.Empty;
        switch (navigationContext.Parameters.GetValue<object>("value"))
        {
            case FTDetailModel item:
                // For FTDetailModel, type 0 carries the id directly. Other types hold it in url,
                // and a non-numeric url leaves id at 0.
                if (item.type == 0)
                {
                    id = item.id;
                }
                else
                {
                    int.TryParse(item.url, out id);
                }
                poster = item.poster;
                break;

            case RecommendItem item:
                id = item.mid;
                poster = item.poster;
                break;
            
            case MTDetailModel item:
                id = item.id;
                poster = item.poster;
                break;

            case string item:
                int.TryParse(item, out id);
                break;
        }
        // Because the instance is reused, returning to the same movie keeps the data already
        // loaded. A reload happens only for a different id, or while the skeleton placeholders are
        // still showing.
        if (MTDetail?.id == id && MTDetail?.IsSkeletonScreen != true)
        {
            return;
        }

        // Sends the detail view an SViewer value of 0.0 ahead of the new content.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovieDetailView, new()
        {
            { "SViewer", 0D}
        }));
        //加载状态
        Loading = new();
        // Placeholder drawn as a skeleton until the real detail replaces it. Its box_type of 1 is
        // what the actor request uses. Enumerable.Repeat puts the same instance in all 8 slots, so
        // each list holds one shared object.
        MTDetail = new()
        {
            id = id,
            box_type = 1,
            IsSkeletonScreen = true,
            poster = poster,
            trailer_url_arr = Enumerable.Repeat(new Trailer_url_arrItem 
            { 
                IsSkeletonScreen = true 
            }, 8).ToList(),
            recommend = Enumerable.Repeat(new RecommendItem 
            { 
                IsSkeletonScreen = true 
            }, 8).ToList(),
            playlists = Enumerable.Repeat(new PlaylistDetailModel
            {
                IsSkeletonScreen = true         
            }, 8).ToList()
        };
        // Fifteen actor placeholders, again a single shared instance repeated.
        Actors = Enumerable.Repeat(new ActorModel
        {
            IsSkeletonScreen = true
        }, 15).ToList();

        // The actor request is started and not awaited, so it runs alongside the detail request
        // below. Its continuation fills Actors whenever it finishes.
        MbpInterface.MovieTV_actorAsync(MTDetail.box_type, id)
        .ContinueWith(x =>
        {
            var actors = IFHandle.Analyze<List<ActorModel>>(x.Result, out var _);
            if (actors != null)
            {
                // Entries with actor_id 0 are dropped first. More than 15 remaining shows the
                // first 14 plus the more flag: 20 actors give 14 shown and ActorsMore true, while
                // exactly 15 are all shown.
                actors = actors.Where(d => d.actor_id != 0).ToList();;
                if (actors.Count > 15)
                {
                    ActorsMore = true;
                    Actors = actors.Take(14).ToList();
                }
                else
                {
                    Actors = actors;
                }
            }
            else
            {
                // A failed parse clears the placeholders instead of leaving skeletons on screen.
                Actors = null;
            }
        });

        // The preferred language comes from the country selected in settings, and it is the
        // language requested for the detail.
        Lang = App.GlobalVariable.SettingConstant.Country[App.GlobalVariable.SettingConstant.CountryIndex].Value;
        // Analyze returns null on failure and reports the server message through msg, which the
        // else branch shows.
        var detailModel = IFHandle.Analyze<MTDetailModel>(await MbpInterface.MovieTV_detailAsync(1, id, Lang), out var msg);
        if (detailModel != null)
        {
            MTDetail = detailModel;
            // Links the real model to any download already queued for this movie, so OnDownload
            // starts from the current state.
            if (App.Context.DownloadLstGet().FirstOrDefault(x => x.MTDetail?.id == MTDetail.id) is EntityDownloadItem item1)
            {
                MTDetail.DownloadItem = item1;
            }
            else
            {
                MTDetail.DownloadItem = null;
            }
            
            // If the returned languages do not include the preferred one, Lang falls back to en.
            // The detail already loaded is kept as fetched.
            if (!MTDetail.language.Any(x => x.lang.Equals(Lang)))
            {
                Lang = "en";
            }
            // Comment count, feedback types and the first page of the user's own playlists load in
            // parallel. Each continuation writes its result when done, and none is awaited.
            MbpInterface.Comment_countAsync(MTDetail)
            .ContinueWith(x =>
            {
                var result = IFHandle.Analyze<MovielistItem>(x.Result, out var _);
                // A missing or non-positive count is stored as 0.
                if (result != null && result.count > 0)
                {
                    MTDetail.Comment_count = result.count;
                }
                else
                {
                    MTDetail.Comment_count = 0;
                }
            });
            
            MbpInterface.Movie_feedback_typeAsync()
            .ContinueWith(x =>
            {
                var result = IFHandle.Analyze<List<FeedbackTypeItemModel>>(x.Result, out var _);
                if (result != null)
                {
                    FeedbackTypeItems = result;
                }
            });
            
            // The pre-increment advances the fresh Loading's page index before the request. The
            // result replaces PlaylistsItems rather than appending to it.
            MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage)
            .ContinueWith(t =>
            {
                var detailm = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out var _);
                if (detailm != null)
                {
                    PlaylistsItems = new(detailm);
                }
            });
        }
        else
        {
            // The error tooltip is shown unless IFHandle says this auth error should be
            // suppressed. Whichever way that check goes, the main window is then asked to go back.
            if (!IFHandle.ShouldSuppressAuthErrorToast(msg.code, msg.msg))
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", msg}
                });
            }
            //返回上一步
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
            {
                {
                    PrismManager.MainViewRegionName, "GoBack"
                }
            }));
        }
    }
    #endregion

    #region 对话框事件

    /// <summary>
    /// Only string-keyed dictionary payloads are handled, and only the first key found is acted on,
    /// checked in this order: DetailLoadCommand, Refresh, ClearDownloadItem.
    /// </summary>
    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object?> dic)
        {
            if (dic.ContainsKey("DetailLoadCommand"))
            {
                DetailLoadCommand?.Execute(dic["DetailLoadCommand"]);
            }
            else if (dic.ContainsKey("Refresh"))
            {
                // Refetches the detail in the current language but copies only seconds into the
                // existing model, leaving everything else untouched.
                if (IFHandle.Analyze<MTDetailModel>(await MbpInterface.MovieTV_detailAsync(1, MTDetail.id, Lang), out var _) is MTDetailModel mtDetailModel)
                {
                    MTDetail.seconds = mtDetailModel.seconds;
                }
            }
            else if (dic.ContainsKey("ClearDownloadItem"))
            {
                var obj = dic["ClearDownloadItem"];
                if (obj is int id4)
                {
                    // Clears the link only when the message names the movie on screen and the
                    // download list no longer holds an entry for it. An id for another movie
                    // changes nothing.
                    if (MTDetail?.id == id4)
                    {
                        if (App.Context.DownloadLstGet().FirstOrDefault(x => x.MTDetail?.id == MTDetail.id) is null)
                        {
                            MTDetail.DownloadItem = null;
                        }
                    }
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Asks the main window to go back in its main region. This is the same message sent after a
    /// failed load.
    /// </summary>
    private void OnBack()
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
        {
            {
                PrismManager.MainViewRegionName, "GoBack"
            }
        }));
    }

    private void OnContinuePlay(object? p)
    {
        // A null downloadurl plus the current detail is handed to LoadingView. On Yes, the dialog
        // returns the detail, episode and quality list to play.
        var parameters = new DialogParameters
        {
            { "downloadurl", null },
            { "MTDetail", MTDetail}
        };
        _dialog.ShowDialog(PrismManager.LoadingView, parameters, arg =>
        {
            if (arg.Result == ButtonResult.Yes)
            {
                if (arg.Parameters is DialogParameters parameters1)
                {
                    var detail1 = parameters1.GetValue<MTDetailModel>("MTDetail");
                    var episode1 = parameters1.GetValue<EpisodeItem?>("Episode");
                    var qualityLst1 = parameters1.GetValue<QualityLstModel>("QualityLst");

                    // Any open player is told to close first. A player window is then created with
                    // this region manager attached, and only after that is MediaPlay sent with the
                    // dialog's values.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerViewModel, new()
                    {
                        { "Close", null }
                    }));
                    var win = PlayerWindowFactory.Create(_container);
                    RegionManager.SetRegionManager(win, _regionManager);
                    HandyControl.Tools.WindowHelper.SetWindowToForeground(win);

                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerViewModel, new()
                    {
                        { "MediaPlay", null },
                        { "MTDetail", detail1 },
                        { "Episode", episode1 },
                        { "QualityLst", qualityLst1 }
                    }));
                }
            }
        });
    }

    /// <summary>
    /// 反馈问题
    /// </summary>
    /// <param name="p"></param>
    private async void OnFeedbackProblems(object? p)
    {
        // ftid 0 opens a text dialog and sends what the user typed under type 0. Any other type is
        // sent at once with its own remarks. Request results are not inspected.
        if (p is FeedbackTypeItemModel item)
        {
            if (item.ftid == 0)
            {
                DialogParameters parameters = new ()
                {
                    { "Title", "problems" }
                };
                _dialog.ShowDialog(PrismManager.DetailFeedbackView, parameters, async (arg) => 
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        var val = arg.Parameters.GetValue<string>("value");
                        await MbpInterface.Movie_feedbackAsync(0, MTDetail.box_type, MTDetail.id, val, 0, 0);
                    }
                });
            }
            else
            {
                await MbpInterface.Movie_feedbackAsync(item.ftid, MTDetail.box_type, MTDetail.id, item.remarks, 0, 0);
            }
        }
    }

    private async void OnFeedbackLike(object? p)
    {
        int status;
        // p must format as an integer, or int.Parse throws. Choosing the current state again sends
        // 0: with like_status 1, p 1 sends 0 while p 2 sends 2.
        if (MTDetail.like_status == int.Parse($"{p}"))
        {
            status = 0;
        }
        else
        {
            status = int.Parse($"{p}");
        }
        // Local state changes only after the server accepts, and it takes the server's totals. A
        // failure shows the message and leaves the state as it was.
        if (IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(MTDetail.box_type, MTDetail.id, status), out var msg) is MTDetailModel model)
        {
            MTDetail.like_status = status;
            MTDetail.like_total = model.like_total;
            MTDetail.dislike_total = model.dislike_total;
        }
        else
        {
            var parameters = new DialogParameters
            {
                { "Msg", msg }
            };
            _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
        }
    }

    private async void OnFavorite(object? p)
    {
        // Flipped locally before the request and not rolled back. A 0 becomes 1 and sends add; any
        // other value becomes 0 and sends del. The response is ignored.
        MTDetail.is_collect = MTDetail.is_collect == 0 ? 1 : 0;
        await MbpInterface.Movie_collectAsync(MTDetail.is_collect == 0 ? "del" : "add", [MTDetail.id], null);
    }

    /// <summary>
    /// 添加到片单
    /// </summary>
    /// <param name="p"></param>
    private async void OnAddToMovielist(object? p)
    {
        // A PlaylistDetailModel adds this movie to that existing playlist, and a string opens the
        // new-playlist dialog. Any other parameter does nothing.
        if (p is PlaylistDetailModel item)
        {
            // Closes the playlist popup before the request.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovieDetailView, new()
            {
                { "PopupMovielist", false }
            }));
            var result = await MbpInterface.Playlists_video_addAsync(item.lid, MTDetail.id, MTDetail.box_type);
            IFHandle.Analyze<object>(result, out var msg);
            // The message is shown whether or not the add succeeded.
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", msg}
            });
            //刷新
            Loading = new LoadingMoreModel();
            // The new Loading restarts paging, so the first page replaces the list and reflects
            // the change just made.
            MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage)
            .ContinueWith(t =>
            {
                var detailm = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out var _);
                if (detailm != null)
                {
                    PlaylistsItems = new(detailm);
                }
            });
        }
        else if (p is string)
        {
            _dialog.ShowDialog(PrismManager.DetailNewPlaylistView, new DialogParameters
            {
                { "Title", "New Playlist" }
            }, 
            async (arg) => 
            {
                if (arg.Result == ButtonResult.Yes)
                {
                    var value = arg.Parameters.GetValue<string>("value");
                    // The new playlist is created already holding this movie.
                    var vms = new MTDetailVideoModel
                    {
                        box_type = MTDetail.box_type,
                        mid = MTDetail.id
                    };
                    var result = await MbpInterface.PlaylistsAsync(value, [vms]);
                    IFHandle.Analyze<object>(result, out var msg);
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", msg}
                    });
                    //刷新
                    Loading = new LoadingMoreModel();
                    MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage)
                    .ContinueWith(t =>
                    {
                        var detailm = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out var _);
                        if (detailm != null)
                        {
                            PlaylistsItems = new(detailm);
                        }
                    });
                }
            });
        }
    }

    private void OnDownload(object? p)
    {
        // The app's download list decides: a cached DownloadItem with no matching list entry is
        // dropped first.
        var DownloadList = App.Context.DownloadLstGet();
        var existingDownloadItem = DownloadList.FirstOrDefault(x => x.MTDetail?.id == MTDetail.id);

        if (MTDetail.DownloadItem is not null && existingDownloadItem is null)
        {
            MTDetail.DownloadItem = null;
        }

        // If either side is missing, the quality dialog opens; for example, an entry in the list
        // with no local link still opens it. The cancel prompt appears only when both exist.
        if (MTDetail.DownloadItem is null || existingDownloadItem is null)
        {
            DialogParameters parameters = new()
            {
                { "MTDetail", MTDetail}
            };
            _dialog.ShowDialog(PrismManager.DetailDownloadView, parameters, arg =>
            {
                if (arg.Result == ButtonResult.Yes)
                {
                    var item = arg.Parameters.GetValue<QualityItemModel>("value");
                    if (item is not null)
                    {
                        EntityDownloadItem entityDownloadItem = new()
                        {
                            MTDetail = MTDetail,
                            QualityItem = item
                        };
                        // The entry is linked to the model and registered with the app context
                        // before it is started.
                        MTDetail.DownloadItem = entityDownloadItem;

                        App.Context.DownloadAdd(entityDownloadItem);
                        entityDownloadItem.DownloadStart();
                    }
                }
            });
        }
        else
        {
            // Confirming clears the link and removes the matching list entry.
            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters
            {
                { "value", "cancel download" }
            },
            args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    MTDetail.DownloadItem = null;
                    if (existingDownloadItem is not null)
                    {
                        App.Context.DownloadRemove(existingDownloadItem);
                    }
                }
            });
        }
    }

    /// <summary>
    /// 评论
    /// </summary>
    /// <param name="p"></param>
    private void OnComment(object? p)
    {
        // Opens the comment list in the main region, passing this movie as value.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
        {
            {
                PrismManager.MainViewRegionName,
                PrismManager.CommentLstView
            },
            {
                "value", MTDetail
            }
        }));
    }

    /// <summary>
    /// 语言选择
    /// </summary>
    /// <param name="p"></param>
    private async void OnLangSelect(object? p)
    {
        // Acts only on a mouse event whose source element has a LanguageItem as DataContext.
        // Marking it Handled stops the click from bubbling further.
        if (p is MouseButtonEventArgs args && args.OriginalSource is FrameworkElement { DataContext: LanguageItem item })
        {
            args.Handled = true;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovieDetailView, new()
            {
                { "PopLangSelect", false }
            }));

            // Choosing the current language only closes the popup. Otherwise Lang changes only
            // after the detail in the new language loads. The whole model is replaced, so its
            // download link is looked up again.
            if (!item.lang.Equals(Lang))
            {
                if (IFHandle.Analyze<MTDetailModel>(await MbpInterface.MovieTV_detailAsync(1, MTDetail.id, item.lang), out var msg) is MTDetailModel model)
                {
                    Lang = item.lang;
                    model.DownloadItem = App.Context.DownloadLstGet().FirstOrDefault(x => x.MTDetail?.id == model.id);
                    MTDetail = model;
                }
                else
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", msg }
                    });
                }
            }
        }
    }

    /// <summary>
    /// 分享
    /// </summary>
    /// <param name="p"></param>
    private async void OnDetailsShare(object? p)
    {
        // Closes the more menu, then requests a share URL for this movie.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovieDetailView, new()
        {
            { "PopMore", false }
        }));

        var result = await MbpInterface.Share_urlAsync(MTDetail.id, "movie");
        IFHandle.Analyze<Trailer_url_arrItem>(result, out var msg);
        // Code 1 is success here, so the server text is replaced by a fixed clipboard notice.
        if (msg.code == 1)
        {
            msg.msg = "The sharing link has been copied into the clipboard";
        }
        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
        {
            { "Msg", msg }
        });

        //复制到粘贴板
        if (msg.data is Trailer_url_arrItem model)
        {
            // Clipboard.SetText throws when the clipboard cannot be opened. Any exception is
            // caught and ignored.
            try
            {
                Clipboard.SetText(model.url);
            }
            catch { }
        }
    }

    private void OnDetailLoad(object? p)
    {
        // Routes a clicked item by type. Actors, recommendations and playlists navigate the main
        // region with the item as value; unmatched types are ignored. A recommendation navigates
        // to this same detail view and arrives in OnNavigatedTo's RecommendItem case.
        switch (p)
        {
            case ActorModel item:
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
                {
                    {
                        PrismManager.MainViewRegionName, PrismManager.ActorDetailView
                    },
                    {
                        "value", item
                    }
                }));
                break;

            case Trailer_url_arrItem item:
                // A trailer opens through the shell only when its url is an absolute http or https
                // URI. Anything else is skipped.
                if (Uri.TryCreate(item.url, UriKind.Absolute, out var trailerUri)
                    && (trailerUri.Scheme == Uri.UriSchemeHttp || trailerUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo(trailerUri.AbsoluteUri) { UseShellExecute = true });
                }
                break;

            case RecommendItem item:
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
                {
                    {
                        PrismManager.MainViewRegionName, PrismManager.MovieDetailView
                    },
                    {
                        "value", item
                    }
                }));
                break;

            case PlaylistDetailModel item:
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new()
                {
                    {
                        PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView
                    },
                    {
                        "value", item
                    }
                }));
                break;
        }
    }

    /// <summary>
    /// Same playback flow as OnContinuePlay, except the recommendation itself is passed as
    /// downloadurl and no detail is passed. Parameters that are not a RecommendItem are ignored.
    /// </summary>
    private void OnDetailPlay(object p)
    {
        if (p is RecommendItem item)
        {
            var parameters = new DialogParameters
            {
                { "downloadurl", item }
            };
            _dialog.ShowDialog(PrismManager.LoadingView, parameters, arg =>
            {
                if (arg.Result == ButtonResult.Yes)
                {
                    if (arg.Parameters is DialogParameters parameters1)
                    {
                        var detail1 = parameters1.GetValue<MTDetailModel>("MTDetail");
                        var episode1 = parameters1.GetValue<EpisodeItem?>("Episode");
                        var qualityLst1 = parameters1.GetValue<QualityLstModel>("QualityLst");

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerViewModel, new()
                        {
                            { "Close", null }
                        }));
                        var win = PlayerWindowFactory.Create(_container);
                        RegionManager.SetRegionManager(win, _regionManager);
                        HandyControl.Tools.WindowHelper.SetWindowToForeground(win);

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.PlayerViewModel, new()
                        {
                            { "MediaPlay", null },
                            { "MTDetail", detail1 },
                            { "Episode", episode1 },
                            { "QualityLst", qualityLst1 }
                        }));
                    }
                }
            });
        }
    }

    /// <summary>
    /// 加入观看计划或取消
    /// </summary>
    /// <param name="p"></param>
    private void OnWatchPlan(object? p) 
    {
        // p must format as an integer. Choosing the current plan deletes it; otherwise an existing
        // plan is re-marked and a missing one added. For example, plan 2 with p 2 deletes and p 3
        // marks, while no plan with p 1 adds.
        int index = int.Parse($"{p}");
        if (index == MTDetail.plan_watched)
        {
            // The request task is started here and handed to LoadingView. On Yes, the dialog
            // returns the raw response under request for parsing.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                {
                    "task", MbpInterface.User_watch_plan_delAsync(MTDetail.box_type, MTDetail.id)
                }
            }, 
            args => 
            {
                if (args.Result == ButtonResult.Yes)
                {
                    IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg);   
                    // Local state is cleared only when the response code is 1. Other codes show
                    // the message instead.
                    if (msg.code == 1)
                    {
                        MTDetail.plan_watched = null;
                        MTDetail.plan_watched_mark_time = null;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                        {
                            { "Msg", msg}
                        });
                    }
                }
            });
        }
        else
        {
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                {
                    "task", 
                    MTDetail.plan_watched is null ? MbpInterface.User_watch_plan_addAsync(MTDetail.box_type, MTDetail.id, index) : MbpInterface.User_watch_plan_markAsync(MTDetail.box_type, MTDetail.id, index)
                }
            }, 
            args => 
            {
                if (args.Result == ButtonResult.Yes)
                {
                    IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg);   
                    if (msg.code == 1)
                    {
                        MTDetail.plan_watched = index;
                        // The mark time is the current UTC time in Unix seconds.
                        MTDetail.plan_watched_mark_time = (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                        {
                            { "Msg", msg}
                        });
                    }
                }
            });
        }
    }

    /// <summary>
    /// 查看更多演员
    /// </summary>
    /// <param name="p"></param>
    private void OnMoreActor(object? p)
    {
        // Shows the actor dialog with the whole detail model as value.
        _dialog.ShowDialog(PrismManager.ActorView, new DialogParameters
        {
            {
                "value", MTDetail
            }
        }, null);
    }

    /// <summary>
    /// 查看更多列表
    /// </summary>
    /// <param name="p"></param>
    private void OnMovielistsMore(object? p)
    {
        // The next playlist page loads only if more pages remain, the list is scrolled to the
        // bottom or has free space, and no load is running. IsLoading is set before the request,
        // so repeated scroll events do not start overlapping loads.
        if (!Loading.IsLastPage && UIHelper.IsScrollToBottomOrHasSpace(p))
        {
            if (!Loading.IsLoading)
            {
                Loading.IsLoading = true;
                MbpInterface.Playlists_list_v4Async("mine", ++Loading.IndexPage)
                .ContinueWith(t =>
                {
                    var detailm = IFHandle.Analyze<List<PlaylistDetailModel>>(t.Result, out var _);
                    if (detailm != null)
                    {
                        // The continuation may run off the UI thread, so appending to the bound
                        // collection goes through the dispatcher. If the collection is null, the
                        // page is dropped.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            PlaylistsItems?.AddRange(detailm);
                        });
                        
                        // A page shorter than 20 items is treated as the last, so a page of 12
                        // results stops further paging.
                        if (detailm.Count < 20)
                        {
                            Loading.IsLastPage = true;
                        }
                    }
                    // Cleared whether or not the page parsed, so a failed page is requested again
                    // on the next qualifying scroll.
                    Loading.IsLoading = false;
                });
            }
        }
    }
}
