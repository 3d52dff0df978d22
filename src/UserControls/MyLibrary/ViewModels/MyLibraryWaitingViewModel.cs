/*
 * Drives a library page with two lists of titles: one fetched as a single page of 20, and a
 * waiting list that grows page by page as the user scrolls. OnNavigatedTo resets the shared
 * MTFilter to its defaults and calls Movie_list. Movie_list turns the filter's selected entries
 * into query strings, shows skeleton placeholders and replaces the lists when the background
 * requests return. Commands bound from the view run server actions through the LoadingView dialog
 * and read the parsed response. They then remove a title, refresh one show's episode progress, or
 * show the error in TooltipView. Filter and refresh requests arrive as MessageSentEvent messages
 * keyed to this view model.
 */
using HandyControl.Tools;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels;

//MyLibrary:我的影视片库
internal class MyLibraryWaitingViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    /// <summary>
    /// _dialog runs each server call through LoadingView and shows failures in TooltipView;
    /// _container is handed to PlayerWindowFactory; _regionManager is used for navigation and is
    /// set on the player window.
    /// </summary>
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    /// <summary>
    /// Carries MessageSentEvent both ways: incoming filter messages, and outgoing messages to the
    /// main window, MyLibraryViewModel and the player.
    /// </summary>
    private readonly IEventAggregator _eventAggregator;
    private MTFilterModel? _mTFilter;
    private LoadingMoreModel? _loading;
    private WatchingCountModel? _count;
    /// <summary>
    /// Filled from list type 0 on a first-page load only; scrolling never adds to it. Items leave
    /// it after a successful mark, delete or episode change.
    /// </summary>
    private ObservableCollection<MTDetailWaitingModel>? _lstMovies;
    /// <summary>
    /// Filled from list type 1 one page at a time; later pages are appended on the UI thread. Each
    /// item here gets its episode order rebuilt on load and its progress refreshed after episode
    /// changes.
    /// </summary>
    private ObservableCollection<MTDetailWaitingModel>? _lstMoviesWaiting;
    /// <summary>
    /// Becomes true when the user confirms a filter that differs from the defaults checked in
    /// OnMessageReceived, and false on RESET; it is published to MyLibraryViewModel.
    /// </summary>
    public bool FilterEdited { get; set; }
    public MTFilterModel MTFilter
    {
        // Created on first read, so reading MTFilter never returns null; FilterReset fills this
        // same object in place.
        get => _mTFilter ??= new MTFilterModel();
        set => SetProperty(ref _mTFilter, value);
    }
    public LoadingMoreModel Loading
    {
        // Also created on demand; Movie_list replaces the whole object for a first-page load and
        // mutates it for later pages.
        get => _loading ??= new LoadingMoreModel();
        set => SetProperty(ref _loading, value);
    }
    public WatchingCountModel? Count
    {
        // Stays null until User_watching_update_countAsync returns data; a response that does not
        // parse leaves the previous value.
        get => _count;
        set => SetProperty(ref _count, value);
    }
    public ObservableCollection<MTDetailWaitingModel>? LstMovies
    {
        get => _lstMovies;
        set => SetProperty(ref _lstMovies, value);
    }
    public ObservableCollection<MTDetailWaitingModel>? LstMoviesWaiting
    {
        get => _lstMoviesWaiting;
        set => SetProperty(ref _lstMoviesWaiting, value);
    }
    /// <summary>
    /// Every command is a closure over the injected services and the list properties, so it works
    /// on whatever collections the properties hold when it runs, not on those present at
    /// construction.
    /// </summary>
    public MyLibraryWaitingViewModel(IRegionManager regionManager, IContainerExtension container, IDialogService dialog, IEventAggregator eventAggregator)
    {
        // Start is shared by the two calls NavigateDetailCommand receives for one click: a null
        // call on press stores the pointer, and the item call on release measures from it.
        Point Start = default;
        _dialog = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // Only messages whose Key equals this view model's key reach OnMessageReceived; the
        // handler runs on the publishing thread and the subscription keeps no strong reference.
        // OnNavigatedFrom removes it.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.MyLibraryWaitingViewModel));
        MoreMovieTvCommand = new DelegateCommand<object>(p =>
        {
            // Switches the library region to the watching view; the command parameter is ignored.
            _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryWatchingView);
        });
        NavigateDetailCommand = new DelegateCommand<object>(p =>
        {
            if (p == null)
            {
                // A null parameter marks the press: only the pointer position is stored and
                // nothing else runs.
                Start = Mouse.GetPosition(null);
                return;
            }
            Point end = Mouse.GetPosition(null);
            Vector track = end - Start;
            // The release counts as a click only if the pointer moved less than the system drag
            // thresholds on both axes. A 2-pixel move plays the item; a move past either threshold
            // does nothing.
            if (Math.Abs(track.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(track.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                DetailPlayCommand?.Execute(p);
            }
        });
        DetailLoadCommand = new DelegateCommand<object>(p =>
        {
            // box_type 1 picks the movie detail view and any other value the TV view; the item
            // itself goes along under "value", and the main window view model does the navigation.
            if (p is MTDetailWaitingModel content)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                                {
                                    PrismManager.MainViewRegionName,content.box_type==1? PrismManager.MovieDetailView: PrismManager.TVDetailView
                                },
                                {
                                    "value",content
                                }
                        }));
            }
        });
        DetailPlayCommand = new DelegateCommand<object>(p =>
        {
            if (p is MTDetailWaitingModel mt)
            {
                // Only an MTDetailWaitingModel starts playback. downloadurl is sent as null and
                // Episode is the title's last_episode; on Yes the dialog hands back the detail,
                // episode and quality list.
                var dialogParameters = new DialogParameters
                {
                        { "downloadurl", null },
                        { "MTDetail", p },
                        { "Episode", mt.last_episode }
                };
                _dialog.ShowDialog(PrismManager.LoadingView, dialogParameters, arg =>
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        // The returned parameters are read as MTDetailModel, EpisodeItem and
                        // QualityLstModel under the same keys the player message below uses.
                        if (arg.Parameters is DialogParameters mediaModel)
                        {
                            MTDetailModel mTDetail = mediaModel.GetValue<MTDetailModel>("MTDetail");
                            EpisodeItem episode = mediaModel.GetValue<EpisodeItem>("Episode");
                            QualityLstModel qualityLst = mediaModel.GetValue<QualityLstModel>("QualityLst");
                            // 发送关闭请求  
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                                new Dictionary<string, object>
                                {
                                   { "Close",null }
                                }));
                            // The window gets this region manager, so regions inside it use the
                            // application's manager. Close is published before the window is
                            // created, and MediaPlay after it.
                            Window window = PlayerWindowFactory.Create(_container);
                            RegionManager.SetRegionManager(window, _regionManager);

                            WindowHelper.SetWindowToForeground(window); // 尝试显示窗口  
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                                new Dictionary<string, object>
                                {
                                   { "MediaPlay",null },
                                   { "MTDetail",mTDetail },
                                   { "Episode",episode },
                                   { "QualityLst",qualityLst }
                                }));
                        }
                    }
                });
            }
        });
        // Accepts three parameter shapes from the view: a whole title, one EpisodeItem, or a
        // show's list of seasons. Each shape runs a different server call.
        MovieWachedCommand = new DelegateCommand<object>(p =>
        {
            if (p is MTDetailWaitingModel item)
            {
                // The dialog receives the server task itself; on Yes the raw response comes back
                // under "request" and IFHandle.Analyze fills a CodeMsgModel. Code 1 takes the
                // success path, and any other code is shown in TooltipView. This call passes 1,
                // while MovieWaitingCommand passes 0 to the same endpoint.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                        {"task",MbpInterface.User_watch_plan_markAsync(item.box_type,item.id,1)}
                }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                        if (codeMsg.code == 1)
                        {
                            // Removal tries LstMovies first and looks in LstMoviesWaiting only
                            // when the item is not there.
                            if (LstMovies?.Contains(item) == true)
                            {
                                LstMovies.Remove(item);
                            }
                            else if (LstMoviesWaiting?.Contains(item) == true)
                            {
                                LstMoviesWaiting.Remove(item);
                            }
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                {"Msg",codeMsg } }, null);
                        }
                    }
                });
            }
            else if (p is EpisodeItem episode)
            {
                MTDetailWaitingModel? itemTv = null;
                // Search order: an LstMovies item whose last_episode == the episode, then the same
                // in LstMoviesWaiting, then any waiting item whose seasons contain it. Both lists
                // are dereferenced without a null check; Movie_list sets them to placeholder
                // collections before any load, so they are set once the page has been navigated
                // to.
                var a = LstMovies!.FirstOrDefault(x => x.last_episode == episode);
                if (a != null)
                {
                    itemTv = a;
                }
                else
                {
                    var b = LstMoviesWaiting!.FirstOrDefault(x => x.last_episode == episode);
                    if (b != null)
                    {
                        itemTv = b;
                    }
                    else
                    {
                        var c = LstMoviesWaiting.FirstOrDefault(x => x.episode_progress_list?.Any(y => y.episode_list.Contains(episode)) == true);
                        if (c != null)
                        {
                            itemTv = c;
                        }
                    }
                }
                // When no list holds the episode, nothing is sent.
                if (itemTv != null)
                {
                    // The first argument inverts the episode's over flag: over 1 sends 0, and any
                    // other value sends 1. Season and episode identify the episode, and the
                    // remaining arguments are fixed.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                                {"task",MbpInterface.TV_over_v2Async(episode.over==1?0:1,itemTv.id,episode.season, episode.episode,0,0,null)} }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                            if (codeMsg.code == 1)
                            {
                                // A title in LstMovies is simply removed; one in LstMoviesWaiting
                                // is kept and its progress is reloaded from the server instead.
                                if (LstMovies?.Contains(itemTv) == true)
                                {
                                    LstMovies.Remove(itemTv);
                                }
                                else if (LstMoviesWaiting?.Contains(itemTv) == true)
                                {
                                    // This nested callback parses the response without checking
                                    // the dialog result.
                                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                    {
                                            {"task",MbpInterface.User_watched_plan_episode_listAsync(itemTv.id) }
                                    }, args =>
                                    {
                                        var mt = IFHandle.Analyze<MTDetailWaitingModel?>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                        // A response with a last_episode keeps the show: it takes
                                        // the new last_episode and copies each over flag by season
                                        // and episode index. That copy needs the server's seasons
                                        // to match the local ones in count and order, or the
                                        // indexing throws. A response without last_episode removes
                                        // the show from the waiting list.
                                        if (mt?.last_episode != null)
                                        {
                                            itemTv.last_episode = mt.last_episode;
                                            if (itemTv.episode_progress_list != null && mt.episode_progress_list != null)
                                            {
                                                for (int i = 0; i < itemTv.episode_progress_list.Count; i++)
                                                {
                                                    for (int j = 0; j < itemTv.episode_progress_list[i].episode_list.Count; j++)
                                                    {
                                                        itemTv.episode_progress_list[i].episode_list[j].over = mt.episode_progress_list[i].episode_list[j].over;
                                                    }
                                                }
                                                WatchingCountModel.Episode_progress_listUpdate(itemTv);//重构每集排序,继续观看播放最后一集使用
                                            }
                                        }
                                        else
                                        {
                                            LstMoviesWaiting.Remove(itemTv);
                                        }
                                    });
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                                {"Msg",codeMsg } }, null);
                            }
                        }
                    });
                }
            }
            else if (p is List<SeasonProgressModel> episodeProgress)
            {
                MTDetailWaitingModel? itemTv = null;
                // The season list is matched by reference, so only the exact list object bound in
                // the view finds its show; LstMoviesWaiting is searched only when LstMovies has no
                // match.
                var a = LstMovies!.FirstOrDefault(x => x.episode_progress_list == episodeProgress);
                if (a != null)
                {
                    itemTv = a;
                }
                else
                {
                    var b = LstMoviesWaiting!.FirstOrDefault(x => x.episode_progress_list == episodeProgress);
                    if (b != null)
                    {
                        itemTv = b;
                    }
                }
                if (itemTv != null)
                {
                    // Sends 1 with the season of last_episode and zeros in the episode positions;
                    // last_episode must be non-null here, or building the task throws before the
                    // dialog opens.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                                {"task",MbpInterface.TV_over_v2Async(1,itemTv.id,itemTv.last_episode!.season, 0,0,0,null)} }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                            if (codeMsg.code == 1)
                            {
                                // On success the same remove-or-refresh steps as the EpisodeItem
                                // branch run.
                                if (LstMovies?.Contains(itemTv) == true)
                                {
                                    LstMovies.Remove(itemTv);
                                }
                                else if (LstMoviesWaiting?.Contains(itemTv) == true)
                                {
                                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                    {
                                            {"task",MbpInterface.User_watched_plan_episode_listAsync(itemTv.id) }
                                    }, args =>
                                    {
                                        var mt = IFHandle.Analyze<MTDetailWaitingModel?>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                        // Same refresh as above: copy the over flags by index and
                                        // rebuild the order, or drop the show when no last_episode
                                        // comes back.
                                        if (mt?.last_episode != null)
                                        {
                                            itemTv.last_episode = mt.last_episode;
                                            if (itemTv.episode_progress_list != null && mt.episode_progress_list != null)
                                            {
                                                for (int i = 0; i < itemTv.episode_progress_list.Count; i++)
                                                {
                                                    for (int j = 0; j < itemTv.episode_progress_list[i].episode_list.Count; j++)
                                                    {
                                                        itemTv.episode_progress_list[i].episode_list[j].over = mt.episode_progress_list[i].episode_list[j].over;
                                                    }
                                                }
                                                WatchingCountModel.Episode_progress_listUpdate(itemTv);//重构每集排序,继续观看播放最后一集使用
                                            }
                                        }
                                        else
                                        {
                                            LstMoviesWaiting.Remove(itemTv);
                                        }
                                    });
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                                {"Msg",codeMsg } }, null);
                            }
                        }
                    });
                }
            }
        });
        // Deletes the title on the server, then removes it from whichever list holds it, LstMovies
        // first; a failure code shows the tooltip and leaves both lists unchanged.
        MovieDeleteCommand = new DelegateCommand<object>(p =>
        {
            if (p is MTDetailWaitingModel item)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                        {"task",MbpInterface.User_watch_plan_delAsync(item.box_type,item.id)}
                }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                        if (codeMsg.code == 1)
                        {
                            if (LstMovies?.Contains(item) == true)
                            {
                                LstMovies.Remove(item);
                            }
                            else if (LstMoviesWaiting?.Contains(item) == true)
                            {
                                LstMoviesWaiting.Remove(item);
                            }
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                {"Msg",codeMsg } }, null);
                        }
                    }
                });
            }
        });
        // Calls the mark endpoint with 0 and, on success, removes the title from LstMovies only;
        // LstMoviesWaiting is not touched.
        MovieWaitingCommand = new DelegateCommand<object>(p =>
        {
            if (p is MTDetailWaitingModel item)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                        {"task",MbpInterface.User_watch_plan_markAsync(item.box_type,item.id,0)}
                }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"),out CodeMsgModel codeMsg);
                        if (codeMsg.code == 1)
                        {
                            LstMovies?.Remove(item);
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                {"Msg",codeMsg } }, null);
                        }
                    }
                });
            }
        });
        // SliderValue picks one episode by its position across all seasons, counted from 1. With
        // seasons of 3 and 4 episodes, SliderValue 5 stops at the second episode of the second
        // season.
        MovieSliderCommand = new DelegateCommand<object>(p =>
        {
            if (p is MTDetailWaitingModel item)
            {
                // A title with a null or empty season list does nothing.
                if (item.episode_progress_list?.Count > 0)
                {
                    int episodeNumber = 0;
                    // lastWatched starts at the very first episode and ends as the last watched episode
                    // at or before the selected one. It gives the start of the range when the
                    // selected episode is already watched.
                    EpisodeItem lastWatched = item.episode_progress_list.First().episode_list.First();
                    foreach (var a in item.episode_progress_list)
                    {
                        foreach (var b in a.episode_list)
                        {
                            // This update runs before the position check, so a selected episode
                            // that is already watched becomes lastWatched itself.
                            if (b.over == 1)
                            {
                                lastWatched = b;
                            }
                            // episodeNumber is incremented before the compare, so the first episode is
                            // number 1. A value of 0 or one above the total matches nothing, and
                            // nothing is sent.
                            if (item.SliderValue == ++episodeNumber)
                            {
                                // An unwatched target sends a range from season 1 episode 1 to the
                                // target. A watched target sends lastWatched as the start, which
                                // by the update above is the target itself, so a watched S2E2
                                // sends S2E2 to S2E2. The last argument is 0 here and 1 in the
                                // season branch.
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                                {"task",b.over==0? MbpInterface.TV_over_v2Async(1,item.id,1,1,b.season, b.episode,0):
                                MbpInterface.TV_over_v2Async(1,item.id,lastWatched.season, lastWatched.episode,b.season, b.episode, 0) } }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                        if (codeMsg.code == 1)
                                        {
                                            // Only a title in LstMoviesWaiting is refreshed; a
                                            // title in LstMovies is left as it is after a
                                            // successful call.
                                            if (LstMoviesWaiting?.Contains(item) == true)
                                            {
                                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                                {
                                                        {"task",MbpInterface.User_watched_plan_episode_listAsync(item.id) }
                                                }, args =>
                                                {
                                                    var mt = IFHandle.Analyze<MTDetailWaitingModel?>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                                    if (mt?.last_episode != null)
                                                    {
                                                        item.last_episode = mt.last_episode;
                                                        if (item.episode_progress_list != null && mt.episode_progress_list != null)
                                                        {
                                                            for (int i = 0; i < item.episode_progress_list.Count; i++)
                                                            {
                                                                for (int j = 0; j < item.episode_progress_list[i].episode_list.Count; j++)
                                                                {
                                                                    item.episode_progress_list[i].episode_list[j].over = mt.episode_progress_list[i].episode_list[j].over;
                                                                }
                                                            }
                                                            WatchingCountModel.Episode_progress_listUpdate(item);//重构每集排序,继续观看播放最后一集使用
                                                        }
                                                    }
                                                    else
                                                    {
                                                        LstMoviesWaiting.Remove(item);
                                                    }
                                                });
                                            }
                                        }
                                        else
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                                {"Msg",codeMsg } }, null);
                                        }
                                    }
                                });
                                // The return ends both loops once the target has been sent, so one
                                // slider move makes at most one call.
                                return;
                            }
                        }
                    }
                }
            }
            else if (p is SeasonProgressModel itemSeason)
            {
                // A single season's slider finds its show by reference in the waiting list only.
                // Counting restarts at 1 within the season, so SliderValue 3 picks the season's
                // third episode.
                MTDetailWaitingModel? itemTv = LstMoviesWaiting?.FirstOrDefault(x => x.episode_progress_list?.Contains(itemSeason) == true);
                if (itemTv != null)
                {
                    int episodeNumber = 0;
                    // The season's first episode seeds lastWatched, so an empty season throws
                    // here.
                    EpisodeItem lastWatched = itemSeason.episode_list.First();
                    foreach (var b in itemSeason.episode_list)
                    {
                        if (b.over == 1)
                        {
                            lastWatched = b;
                        }
                        if (itemSeason.SliderValue == ++episodeNumber)
                        {
                            // An unwatched target sends a range from this season's episode 1 to
                            // the target. A watched target again sends itself as both ends; the
                            // last argument here is 1.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                            {"task",b.over==0? MbpInterface.TV_over_v2Async(1,itemTv.id,itemSeason.season,1,b.season, b.episode,1):
                            MbpInterface.TV_over_v2Async(1,itemTv.id,lastWatched.season, lastWatched.episode,b.season, b.episode, 1) } }, args =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                    if (codeMsg.code == 1)
                                    {
                                        if (LstMoviesWaiting?.Contains(itemTv) == true)
                                        {
                                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                            {
                                                    {"task",MbpInterface.User_watched_plan_episode_listAsync(itemTv.id) }
                                            }, args =>
                                            {
                                                var mt = IFHandle.Analyze<MTDetailWaitingModel?>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                                if (mt?.last_episode != null)
                                                {
                                                    itemTv.last_episode = mt.last_episode;
                                                    if (itemTv.episode_progress_list != null && mt.episode_progress_list != null)
                                                    {
                                                        for (int i = 0; i < itemTv.episode_progress_list.Count; i++)
                                                        {
                                                            for (int j = 0; j < itemTv.episode_progress_list[i].episode_list.Count; j++)
                                                            {
                                                                itemTv.episode_progress_list[i].episode_list[j].over = mt.episode_progress_list[i].episode_list[j].over;
                                                            }
                                                        }
                                                        WatchingCountModel.Episode_progress_listUpdate(itemTv);//重构每集排序,继续观看播放最后一集使用
                                                    }
                                                }
                                                else
                                                {
                                                    LstMoviesWaiting.Remove(itemTv);
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                            {"Msg",codeMsg } }, null);
                                    }
                                }
                            });
                            // As in the series branch, the first matching position sends one
                            // request and stops.
                            return;
                        }
                    }
                }
            }
        });
        ScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Loads the next page only for a ScrollViewer source, while IsLastPage is false and
            // the helper reports the bottom reached or spare space. Movie_list refuses to start
            // while another load runs, so repeated scroll events during a request send nothing.
            if (p is ScrollChangedEventArgs scroll && scroll.Source is ScrollViewer && Loading.IsLastPage == false && UIHelper.IsScrollToBottomOrHasSpace(p))//数据库去到最后一页
            {
                Movie_list(true);
            }
        });
    }
    public DelegateCommand<object>? MoreMovieTvCommand { get; set; }
    public DelegateCommand<object>? NavigateDetailCommand { get; set; }
    public DelegateCommand<object>? DetailLoadCommand { get; set; }
    public DelegateCommand<object>? DetailPlayCommand { get; set; }
    public DelegateCommand<object>? ScrollChangedCommand { get; set; }
    public DelegateCommand<object>? MovieWachedCommand { get; set; }
    public DelegateCommand<object>? MovieDeleteCommand { get; set; }
    public DelegateCommand<object>? MovieWaitingCommand { get; set; }
    public DelegateCommand<object>? MovieSliderCommand { get; set; }
    
    /// <summary>
    /// With KeepAlive false the region drops this view when it is navigated away from, and
    /// IsNavigationTarget returning false makes navigation create a new instance instead of reusing
    /// this one.
    /// </summary>
    public bool KeepAlive => false;

    /// <summary>
    /// Checks FilterCompleted with a string value first, then FilterDialog, then Refresh, and acts
    /// on only the first that applies. A FilterCompleted value that is not a string falls through
    /// to the later checks.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value != null)
        {
            if (message.Value.GetValueOrDefault("FilterCompleted") is string request)
            {
                // The filter panel is closed for every FilterCompleted string. Values other than
                // RESET and OK leave FilterEdited unchanged but still publish it and reload.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                new Dictionary<string, object>
                {
                        {"FilterOpen",false }
                }));
                if (request.Equals("RESET"))//点击重置
                {
                    FilterReset();
                    FilterEdited = false;
                }
                else if (request.Equals("OK"))//点击完成
                {
                    // OK counts as unedited only when every setting matches FilterReset's
                    // defaults: no category, the first country entry ("All") and the first Type
                    // and Orderby entries selected, years 1900 to now, and no ratings or quality
                    // list. If the category or country list has not loaded, its comparison is
                    // false and the filter counts as edited.
                    if (MTFilter.CatListSingle?.Count(x=>x.IsSelected) == 0 && 
                        MTFilter.CountryListSingle?.country_list?.FirstOrDefault()?.IsSelected == true &&
                        MTFilter.Type?.First().IsSelected == true && MTFilter.Orderby?.First().IsSelected == true &&
                        MTFilter.Year?.Start == 1900 && MTFilter.Year.End == DateTime.Now.Year
                        && MTFilter.MovieRatings == null && MTFilter.TvRatings == null && MTFilter.Quality == null)
                    {
                        FilterEdited = false;
                    }
                    else
                    {
                        FilterEdited = true;
                    }
                }
                // MyLibraryViewModel receives the new flag before the reload starts.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel,
                        new Dictionary<string, object>
                        {
                             { "FilterEdited",FilterEdited }
                        }));
                Movie_list();
            }
            else if (message.Value.ContainsKey("FilterDialog"))//点击筛选器
            {
                // The dictionary holds a reference to this view model's MTFilter, the same object
                // Movie_list reads when FilterCompleted triggers a reload.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                new Dictionary<string, object>
                {
                        {"FilterOpen",true },
                        {"Filter",MTFilter }
                }));
            }
            else if (message.Value.ContainsKey("Refresh"))//刷新
            {
                // Reloads from page one with the current filter, without resetting it.
                Movie_list();
            }
        }
    }
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return false;
    }
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // Unsubscribes before leaving so filter messages for this key no longer reach this
        // instance, then publishes a null FilterEdited to MyLibraryViewModel.
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel,
                new Dictionary<string, object>
                {
                     { "FilterEdited",null }
                }));
    }
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Publishes the current flag, then resets the filter and loads page one. FilterReset
        // fetches categories and countries in the background, so the first Movie_list call can run
        // before they arrive and then send empty category and country values.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel,
            new Dictionary<string, object>
            {
                { "FilterEdited",FilterEdited }
            }));
        FilterReset();
        Movie_list();
    }
    private void FilterReset()
    {
        // Type and Orderby get fresh lists with the first entry selected. Movie_list maps these
        // display names to query values, so the names here must match its switch cases.
        MTFilter.Type = new List<MTFilterItemModel>() {
                    new MTFilterItemModel{ Name="All",IsSelected=true},
                    new MTFilterItemModel{ Name="Movies"},
                    new MTFilterItemModel{ Name="TV Shows"}
                };
        MTFilter.Orderby = new List<MTFilterItemModel>() {
                    new MTFilterItemModel{ Name="Default",IsSelected=true},
                    new MTFilterItemModel{ Name="Added"},
                    new MTFilterItemModel{ Name="Name"},
                    new MTFilterItemModel{ Name="Released"},
                };
        // Movie_list treats the range 1900 to the current year as no year filter.
        MTFilter.Year = new MTFilterRangeModel { Start = 1900, End = DateTime.Now.Year };
        MTFilter.MovieRatings = null;
        MTFilter.TvRatings = null;
        MTFilter.Quality = null;
        // Categories are fetched once per filter object; later resets only clear the selections.
        if (MTFilter.CatListSingle == null)
        {
            MbpInterface.Cat_listAsync().ContinueWith(t =>
            {
                var data = IFHandle.Analyze<List<CatListItem>?>(t.Result, out CodeMsgModel codeMsg);
                if (data != null)
                {
                    // The first entry returned by the server is dropped before the list is stored.
                    data.Remove(data.First());
                    MTFilter.CatListSingle = data;
                }
            });
        }
        else
        {
            foreach (var item in MTFilter.CatListSingle.Where(x => x.IsSelected == true))
            {
                item.IsSelected = false;
            }
        }

        // Countries are fetched once; a later reset clears every selection and selects entry 0,
        // the "All" entry inserted below.
        if (MTFilter.CountryListSingle?.country_list == null)
        {
            MbpInterface.Movie_country_listAsync(1).ContinueWith(t =>
            {
                var data = IFHandle.Analyze<Country_list?>(t.Result, out CodeMsgModel codeMsg);
                if (data != null)
                {
                    // "All" is inserted first and selected. The first ten entries, including
                    // "All", become country_list_important, so GetRange needs at least ten entries
                    // after the insert.
                    data.country_list?.Insert(0, new Country_listItem { IsSelected = true, country = "All", icon = "" });
                    data.country_list_important = data.country_list?.GetRange(0, 10);
                    MTFilter.CountryListSingle = data;
                }
            });
        }
        else//重置勾选状态
        {
            foreach (var item in MTFilter.CountryListSingle.country_list!.Where(x => x.IsSelected == true))
            {
                item.IsSelected = false;
            }
            MTFilter.CountryListSingle.country_list.First().IsSelected = true;
        }
    }
    /// <summary>
    /// With isMore false, both lists reload from the start and Count is refreshed; with isMore
    /// true, only the next page of LstMoviesWaiting is requested and appended.
    /// </summary>
    private void Movie_list(bool isMore = false)
    {
        if (!isMore)
        {
            MbpInterface.User_watching_update_countAsync().ContinueWith(t =>
            {
                var data = IFHandle.Analyze<WatchingCountModel?>(t.Result, out CodeMsgModel codeMsg);
                if (data != null)
                {
                    Count = data;
                }
            });
        }
        // While any load is running, a new call does nothing beyond the Count request above, so
        // overlapping triggers do not fetch the same page twice.
        if (!Loading.IsLoading && !Loading.IsLoadingMore)
        {
            if (isMore)
            {
                Loading.IsLoadingMore = true;
            }
            else
            {
                // A new LoadingMoreModel resets paging for a first-page load. Both lists show 24
                // skeleton placeholders until the responses replace them, and Enumerable.Repeat
                // puts the same placeholder object in all 24 slots.
                Loading = new LoadingMoreModel { IsLoading = true };
                LstMovies = new ObservableCollection<MTDetailWaitingModel>(Enumerable.Repeat(new MTDetailWaitingModel
                {
                    IsSkeletonScreen = true
                }, 24));
                LstMoviesWaiting = new ObservableCollection<MTDetailWaitingModel>(Enumerable.Repeat(new MTDetailWaitingModel
                {
                    IsSkeletonScreen = true
                }, 24));
            }
            // A missing or unmatched selection falls back to 0 for the type and to empty strings
            // for the other fields, so an unloaded or cleared filter sends no restriction.
            int boxType = MTFilter.Type?.FirstOrDefault(x => x.IsSelected == true)?.Name switch
            {
                "All" => 0,
                "Movies" => 1,
                "TV Shows" => 2,
                _ => 0
            };
            string orderName = MTFilter.Orderby?.FirstOrDefault(x => x.IsSelected == true)?.Name switch
            {
                "Default" => "",
                "Added" => "add",
                "Name" => "name",
                "Released" => "released",
                _ => ""
            };
            // The default range sends an empty string; any other range sends start and end joined
            // by a dash, so Start 1990 and End 2005 give "1990-2005".
            string year_select = MTFilter.Year == null || (MTFilter.Year.Start == 1900 && MTFilter.Year.End == DateTime.Now.Year) ? string.Empty : $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}";
            // Only the first selected category is sent, as its id cast to int.
            string catId = MTFilter.CatListSingle?.Count(x => x.IsSelected == true) > 0 ? ((int)MTFilter.CatListSingle.First(x => x.IsSelected == true).id!).ToString() : "";
            // The first selected country is sent by name; "All" or no selection sends an empty
            // string.
            string country = MTFilter.CountryListSingle?.country_list?.FirstOrDefault(x => x.IsSelected == true)?.country.Equals("All") == false ?
                MTFilter.CountryListSingle.country_list.First(x => x.IsSelected == true).country : "";
            string quality = MTFilter.Quality?.FirstOrDefault(x => x.IsSelected == true)?.Name switch
            {
                "BLU-RAY" => "blu-ray",
                "1080P" => "1080p",
                "4K" => "4k",
                "8K" => "8k",
                _ => string.Empty
            };
            // A non-null MovieRatings list decides the rating even when none of its entries is
            // selected, and TvRatings is then ignored; TvRatings is read only when MovieRatings is
            // null.
            string rating = MTFilter.MovieRatings != null ? MTFilter.MovieRatings.FirstOrDefault(x => x.IsSelected == true)?.Name switch
            {
                "G" => "G",
                "PG" => "PG",
                "PG-13" => "PG-13",
                "R" => "R",
                "NC-17" => "NC-17",
                _ => string.Empty
            } : MTFilter.TvRatings?.FirstOrDefault(x => x.IsSelected == true)?.Name switch
            {
                "TV-Y" => "TV-Y",
                "TV-Y7" => "TV-Y7",
                "TV-G" => "TV-G",
                "TV-PG" => "TV-PG",
                "TV-14" => "TV-14",
                "TV-MA" => "TV-MA",
                _ => string.Empty
            };
            // LstMovies loads only on a first-page load, with list type 0, page 1 and 20 items;
            // the response replaces the collection through the property setter.
            if (!isMore)
            {
                MbpInterface.User_watched_plan_list_v2Async(0, 1, 20, boxType, orderName, year_select, catId, country,
                    quality, rating).ContinueWith(t =>
                {
                    var data = IFHandle.Analyze<List<MTDetailWaitingModel>?>(t.Result, out CodeMsgModel codeMsg, "list");
                    if (data != null)
                    {
                        LstMovies = new ObservableCollection<MTDetailWaitingModel>(data);
                    }
                });
            }
            // The waiting list uses list type 1 and advances IndexPage before sending it, so
            // successive calls ask for consecutive pages.
            MbpInterface.User_watched_plan_list_v2Async(1, ++Loading.IndexPage, 20, boxType, orderName, year_select, catId,
                country, quality, rating).ContinueWith(t =>
            {
                var lstWaiting = IFHandle.Analyze<List<MTDetailWaitingModel>?>(t.Result, out CodeMsgModel codeMsg, "list");
                if (lstWaiting != null)
                {
                    // Each item's episode order is rebuilt before it is shown.
                    foreach (var item in lstWaiting)
                    {
                        WatchingCountModel.Episode_progress_listUpdate(item);//重构每集排序,继续观看播放最后一集使用
                    }
                    if (isMore)
                    {
                        // The continuation runs off the UI thread, so appending to the bound
                        // collection goes through the dispatcher; a first-page result replaces the
                        // collection through the setter instead.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        LstMoviesWaiting!.AddRange(lstWaiting)));
                    }
                    else
                    {
                        LstMoviesWaiting = new ObservableCollection<MTDetailWaitingModel>(lstWaiting);
                    }
                    // A page shorter than 20 marks the last page, which stops
                    // ScrollChangedCommand: a 13-item page ends paging, while a page of exactly 20
                    // allows one more request.
                    if (lstWaiting.Count < 20)
                    {
                        Loading.IsLastPage = true;
                    }
                }
                // Both flags are cleared even when the response did not parse, so the next scroll
                // or refresh can start a new load.
                Loading.IsLoading = false;
                Loading.IsLoadingMore = false;
            });
        }
    }
}
