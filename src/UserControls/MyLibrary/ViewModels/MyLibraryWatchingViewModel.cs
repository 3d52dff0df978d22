/*
 * Drives a library page that lists the titles the user is currently watching, loaded page by page
 * from MbpInterface using the filter settings held in MTFilter. Navigating here resets the filter
 * and loads the first page. Scrolling near the bottom loads further pages, and filter panel
 * messages that arrive through the event aggregator trigger a reload. Item commands open detail
 * views, start playback through a loading dialog and a player window, or change an item's watch
 * state on the server and drop it from the list on success. The Loading model is shared by these
 * paths and blocks overlapping requests.
 */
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels
{
    /// <summary>
    /// IsNavigationTarget and KeepAlive both return false, so Prism creates a fresh instance for
    /// every navigation and removes it from the region on navigation away.
    /// </summary>
    internal class MyLibraryWatchingViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        readonly IDialogService _dialog;
        readonly IContainerExtension _container;
        readonly IRegionManager _regionManager;
        readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Whether the filter differs from its defaults. It is recomputed when the filter panel
        /// reports OK, cleared on RESET, and published to MyLibraryViewModel each time it is
        /// settled.
        /// </summary>
        public bool FilterEdited { get; set; }
        private MTFilterModel? _mTFilter;
        /// <summary>
        /// Created on first read, so any code that reads MTFilter gets a non-null model even before
        /// anything assigns it. FilterReset and Movie_list rely on this.
        /// </summary>
        public MTFilterModel? MTFilter { get { return _mTFilter ?? (_mTFilter = new MTFilterModel()); } set { SetProperty(ref _mTFilter, value); } }

        private LoadingMoreModel? _loading;
        /// <summary>
        /// Also created on first read. Movie_list replaces it with a new instance for each
        /// first-page load, so the page index and last-page flag start again from that model's
        /// defaults.
        /// </summary>
        public LoadingMoreModel? Loading { get { return _loading ?? (_loading = new LoadingMoreModel()); } set { SetProperty(ref _loading, value); } }

        private ObservableCollection<MTDetailWaitingModel>? _lstMovies;
        /// <summary>
        /// Null until the first load. It is replaced wholesale on first-page loads and appended to
        /// for later pages.
        /// </summary>
        public ObservableCollection<MTDetailWaitingModel>? LstMovies { get => _lstMovies; set => SetProperty(ref _lstMovies, value); }

        public MyLibraryWatchingViewModel(IDialogService dialog, IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Only messages keyed for this view model reach OnMessageReceived. The handler runs on
            // the publisher's thread and is held weakly (false), and OnNavigatedFrom unsubscribes
            // it.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MyLibraryWatchingViewModel));

            ReturnCommand = new DelegateCommand<object>(In_return);
            LstScrollChangedCommand = new DelegateCommand<object>(Lst_scrollChanged);
            // Captured by the lambda below, so the press position survives between the two calls
            // that make up one click.
            System.Windows.Point Start = default;
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null argument marks the press, and only the pointer position is recorded.
                if (p == null)
                {
                    Start = Mouse.GetPosition(null);
                    return;
                }

                // On release, the movement since the press is compared with the system drag
                // thresholds. Only a move smaller on both axes counts as a click and starts
                // playback, so dragging the list does not open the player. For example, with
                // thresholds of 4, a move of 3 by 1 plays and a move of 5 by 0 does not.
                System.Windows.Point end = Mouse.GetPosition(null);
                System.Windows.Vector diff = end - Start;
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    DetailPlayCommand?.Execute(p);
                }
            });

            DetailLoadCommand = new DelegateCommand<object>(p =>
            {
                if (p is MTDetailWaitingModel item)
                {
                    // Asks the main window to show a detail view in its main region. box_type 1
                    // picks the movie view and any other value picks the TV view; the item itself
                    // travels under "value".
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, item.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView }, { "value", item } }));
                }
            });
            DetailPlayCommand = new DelegateCommand<object>(p =>
            {
                if (p is MTDetailWaitingModel item)
                {
                    // The loading dialog receives no download URL, the item and its last episode.
                    // On Yes it hands back the detail, episode and quality list that are read
                    // below.
                    DialogParameters parameter = new()
                    {
                        { "downloadurl", null },
                        { "MTDetail", p },
                        { "Episode", item.last_episode }
                    };
                    _dialog.ShowDialog(PrismManager.LoadingView, parameter,
                        (arg) => {
                            if (arg.Result == ButtonResult.Yes && arg.Parameters is DialogParameters parameters)
                            {
                                var data = parameters.GetValue<MTDetailModel>("MTDetail");
                                var episode = parameters.GetValue<EpisodeItem>("Episode");
                                var quality = parameters.GetValue<QualityLstModel>("QualityLst");

                                // Any open player is told to close before a new player window is
                                // created. The region manager is attached to that window before it
                                // is brought forward and told to play, so regions inside it can
                                // resolve.
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null } }));
                                var window = PlayerWindowFactory.Create(_container);
                                RegionManager.SetRegionManager(window, _regionManager);
                                HandyControl.Tools.WindowHelper.SetWindowToForeground(window);
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() {
                                    { "MediaPlay", null },
                                    { "MTDetail", data },
                                    { "Episode", episode },
                                    { "QualityLst", quality }
                                }));
                            }
                        }
                        );
                }
            });
            // Item chosen by MoviePositionCommand. MovieOperationCommand acts on whatever was
            // recorded last, so the position command has to run first or the operation does
            // nothing.
            MTDetailWaitingModel? watchedMovie = null;
            MoviePositionCommand = new DelegateCommand<object>(p =>
            {
                if (p is MTDetailWaitingModel m)
                {
                    watchedMovie = m;
                }
            });
            // The string argument is matched exactly against the operation texts listed below, and
            // unknown text is ignored. Every branch runs its server call inside the loading
            // dialog. When the dialog returns Yes and the parsed response has code 1, the item is
            // removed from the list; any other code is shown in a tooltip.
            MovieOperationCommand = new DelegateCommand<object>(p =>
            {
                if (p is string str)
                {
                    if (watchedMovie != null)
                    {
                        //ADD CURRENT EPISODE TO WATCHED,ADD CURRENT SEASON TO WATCHED
                        //ADD THIS MOVIE TO WAITING,ADD THIS MOVIE TO WATCHED,REMOVE THIS MOVIE FROM WATCHING
                        //ADD THIS TV SHOW TO WATCHED,REMOVE THIS TV SHOW FROM WATCHING
                        if (str == "ADD CURRENT EPISODE TO WATCHED")
                        {
                            // Marks one episode as finished, the one given by the season and
                            // episode of last_episode.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.TV_over_v2Async(1, watchedMovie.id, watchedMovie.last_episode.season, watchedMovie.last_episode.episode) } },
                               (arg) => {
                                   if (arg.Result == ButtonResult.Yes)
                                   {
                                       // The dialog returns the raw response under "request";
                                       // Analyze fills data, whose code decides between removal
                                       // and the tooltip.
                                       IFHandle.Analyze<object>(arg.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                                       if (data.code == 1)
                                       {
                                           LstMovies?.Remove(watchedMovie);
                                       }
                                       else
                                       {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                                       }
                                   }
                               });
                        }
                        else if (str == "ADD CURRENT SEASON TO WATCHED")
                        {
                            // Same call without an episode number, covering the whole season of
                            // last_episode.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.TV_over_v2Async(1, watchedMovie.id, watchedMovie.last_episode.season) } },
                               (arg) => {
                                   if (arg.Result == ButtonResult.Yes)
                                   {
                                       IFHandle.Analyze<object>(arg.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                                       if (data.code == 1)
                                       {
                                           LstMovies?.Remove(watchedMovie);
                                       }
                                       else
                                       {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                                       }
                                   }
                               });
                        }
                        else if (str == "ADD THIS MOVIE TO WAITING")
                        {
                            // The waiting branch passes 0 as the last argument, while the watched
                            // branches below pass 1. The item leaves this list either way.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.User_watch_plan_markAsync(watchedMovie.box_type, watchedMovie.id, 0) } },
                               (arg) => {
                                   if (arg.Result == ButtonResult.Yes)
                                   {
                                       IFHandle.Analyze<object>(arg.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                                       if (data.code == 1)
                                       {
                                           LstMovies?.Remove(watchedMovie);
                                       }
                                       else
                                       {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                                       }
                                   }
                               });
                        }
                        else if (str == "ADD THIS MOVIE TO WATCHED" || str == "ADD THIS TV SHOW TO WATCHED")
                        {
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.User_watch_plan_markAsync(watchedMovie.box_type, watchedMovie.id, 1) } },
                               (arg) => {
                                   if (arg.Result == ButtonResult.Yes)
                                   {
                                       IFHandle.Analyze<object>(arg.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                                       if (data.code == 1)
                                       {
                                           LstMovies?.Remove(watchedMovie);
                                       }
                                       else
                                       {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                                       }
                                   }
                               });
                        }
                        else if (str == "REMOVE THIS MOVIE FROM WATCHING" || str == "REMOVE THIS TV SHOW FROM WATCHING")
                        {
                            // Deletes the item from the watch plan instead of marking it.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.User_watch_plan_delAsync(watchedMovie.box_type, watchedMovie.id) } },
                               (arg) => {
                                   if (arg.Result == ButtonResult.Yes)
                                   {
                                       IFHandle.Analyze<object>(arg.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                                       if (data.code == 1)
                                       {
                                           LstMovies?.Remove(watchedMovie);
                                       }
                                       else
                                       {
                                           _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                                       }
                                   }
                               });
                        }
                    }
                }
            });
            // Marks the clicked item as watched directly, without the position step, using the
            // same mark value 1 as the watched branches above.
            MovieWachedCommand = new DelegateCommand<object>(p =>
            {
                if (p is MTDetailWaitingModel item)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.User_watch_plan_markAsync(item.box_type, item.id, 1) } },
                       (args) => {
                           if (args.Result == ButtonResult.Yes)
                           {
                               IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel data, "");
                               if (data.code == 1)
                               {
                                   LstMovies?.Remove(item);
                               }
                               else
                               {
                                   _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } }, null);
                               }
                           }
                       });
                }
            });
        }

        public DelegateCommand<object>? ReturnCommand { get; set; }
        public DelegateCommand<object>? NavigateDetailCommand { get; set; }
        public DelegateCommand<object>? DetailLoadCommand { get; set; }
        public DelegateCommand<object>? DetailPlayCommand { get; set; }
        public DelegateCommand<object>? LstScrollChangedCommand { get; set; }
        public DelegateCommand<object>? MoviePositionCommand { get; set; }
        public DelegateCommand<object>? MovieOperationCommand { get; set; }
        public DelegateCommand<object>? MovieWachedCommand { get; set; }
        /// <summary>
        /// False lets the region discard this view and its view model on navigation away.
        /// </summary>
        public bool KeepAlive => false;
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> keyValuePairs)
            {
                // FilterCompleted comes from the filter panel as "RESET" or "OK". In every case
                // the panel is closed, the edited flag is republished and the first page is
                // reloaded. Any other value only closes the panel and reloads.
                if (keyValuePairs.GetValueOrDefault("FilterCompleted") is string value)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", false } }));
                    if (value.Equals("RESET"))
                    {
                        FilterReset();
                        FilterEdited = false;
                    }
                    else if (value.Equals("OK"))
                    {
                        // OK counts as unedited only when every part still matches what
                        // FilterReset sets: no category, the first country (All), the first type
                        // and first order selected, years 1900 to the current year, and no ratings
                        // or quality list. Any difference, such as a picked category, sets
                        // FilterEdited.
                        if (MTFilter.CatListSingle?.Count(x => x.IsSelected) == 0 && MTFilter.CountryListSingle?.country_list?.FirstOrDefault()?.IsSelected == true && MTFilter.Type?.First().IsSelected == true && MTFilter.Orderby?.First().IsSelected == true && 
                            MTFilter.Year is MTFilterRangeModel y && y.Start == 1900 && y.End == DateTime.Now.Year && MTFilter.MovieRatings == null && MTFilter.TvRatings == null && MTFilter.Quality == null)
                        {
                            FilterEdited = false;
                        }
                        else
                        {
                            FilterEdited = true;
                        }
                    }
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { nameof(FilterEdited), FilterEdited } }));

                    // false forces a first-page load, which replaces the list with skeleton items.
                    Movie_list(false);
                }
                else if (keyValuePairs.ContainsKey("FilterDialog"))
                {
                    // The filter panel is opened with this view's MTFilter, so edits made there
                    // land in the same model that Movie_list reads.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", true }, { "Filter", MTFilter! } }));
                }
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false means an existing instance is never reused for a new navigation.
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Stops filter messages, then publishes a null FilterEdited to MyLibraryViewModel.
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { nameof(FilterEdited), null! } }));
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Publishes the current flag before resetting, which is false on a fresh instance. It
            // then resets the filter and loads page one.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { nameof(FilterEdited), FilterEdited } }));
            FilterReset();
            Movie_list();
        }

        private void FilterReset()
        {
            // Each list has its first entry (All, Default) selected. The OK check and Movie_list
            // treat that as no filter.
            MTFilter!.Type = new List<MTFilterItemModel>() { new() { Name = "All", IsSelected = true }, new() { Name = "Movies" }, new() { Name = "TV Shows" } };
            MTFilter!.Orderby = new List<MTFilterItemModel>() { new() { Name = "Default", IsSelected = true }, new() { Name = "Added" }, new() { Name = "Name" }, new() { Name = "Released" } };
            MTFilter!.Year = new MTFilterRangeModel() { Start = 1900f, End = DateTime.Now.Year };
            MTFilter.MovieRatings = null;
            MTFilter.TvRatings = null;
            MTFilter.Quality = null;
            // Categories are fetched only once, and later resets just clear the selection. The
            // fetch completes in a continuation, so CatListSingle may still be null when
            // Movie_list runs right after.
            if (MTFilter.CatListSingle == null)
            {
                MbpInterface.Cat_listAsync().ContinueWith(t => {
                    var result = IFHandle.Analyze<List<CatListItem>?>(t.Result, out _, "");
                    if (result != null)
                    {
                        // The first entry of the server list is dropped before storing.
                        result.Remove(result.First());
                        MTFilter.CatListSingle = result;
                    }
                });
            }
            else
            {
                foreach (var item in MTFilter.CatListSingle.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }
            }

            if (MTFilter.CountryListSingle?.country_list == null)
            {
                // Countries are fetched with argument 1. An "All" entry is inserted first and
                // selected, and country_list_important takes the first ten entries, counting that
                // one.
                MbpInterface.Movie_country_listAsync(1).ContinueWith(t => {
                    var result = IFHandle.Analyze<Country_list?>(t.Result, out _, "");
                    if (result != null)
                    {
                        result.country_list?.Insert(0, new Country_listItem() { IsSelected = true, country = "All", icon = "" });
                        result.country_list_important = result.country_list?.GetRange(0,10);
                        MTFilter.CountryListSingle = result;
                    }
                });
            }
            else
            {
                // For an existing list, everything is deselected and then the first entry, the
                // inserted All, is selected.
                foreach (var item in MTFilter.CountryListSingle.country_list.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }
                MTFilter.CountryListSingle.country_list.First().IsSelected = true;
            }
        }

        private void Movie_list(bool isMore = false)
        {
            // Runs only when no load is in progress, so scroll events or filter messages that
            // arrive during a request are dropped rather than queued.
            if (Loading?.IsLoading == false && Loading?.IsLoadingMore == false)
            {
                if (isMore)
                {
                    Loading.IsLoadingMore = true;
                }
                else
                {
                    Loading = new LoadingMoreModel { IsLoading = true };
                    // Twenty-four references to one placeholder item with IsSkeletonScreen set
                    // stand in until the real page arrives.
                    LstMovies = new ObservableCollection<MTDetailWaitingModel>(Enumerable.Repeat(new MTDetailWaitingModel() { IsSkeletonScreen = true } , 24));
                }
                // Type and order names are mapped to request values. No selection or an unknown
                // name falls back to 0 and to an empty order.
                int type = MTFilter!.Type?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "All" => 0,
                    "Movies" => 1,
                    "TV Shows" => 2,
                    _ => 0,
                };
                string orderby = MTFilter!.Orderby?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "Default" => "",
                    "Added" => "add",
                    "Name" => "name",
                    "Released" => "released",
                    _ => "",
                };
                // The default range of 1900 to the current year means no year filter. Any other
                // range is sent as whole years; for example, Start 1990 and End 2005 give
                // "1990-2005".
                string filterYear = MTFilter.Year is null || (MTFilter.Year.Start == 1900f && MTFilter.Year.End == DateTime.Now.Year) ? string.Empty : $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}";
                // Only the first selected category is sent, by id. If none is selected, an empty
                // string is sent.
                string filterCategories = MTFilter.CatListSingle?.Count(x => x.IsSelected) > 0 ? MTFilter.CatListSingle.First(x => x.IsSelected).id.ToString() : "";
                // The selected country is sent by name. All, or no selection, sends an empty
                // string.
                string country = MTFilter.CountryListSingle?.country_list?.FirstOrDefault(x => x.IsSelected)?.country.Equals("All") == false ? MTFilter.CountryListSingle.country_list.First(x => x.IsSelected).country : "";
                string quality = MTFilter.Quality?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "BLU-RAY" => "blu-ray",
                    "1080P" => "1080p",
                    "4K" => "4k",
                    "8K" => "8k",
                    _ => string.Empty,
                };
                // Movie ratings are used whenever that list exists, even with nothing selected in
                // it (which gives an empty string). TV ratings are used only when MovieRatings is
                // null.
                string ratings = MTFilter.MovieRatings != null ? MTFilter.MovieRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "G" => "G",
                    "PG" => "PG",
                    "PG-13" => "PG-13",
                    "R" => "R",
                    "NC-17" => "NC-17",
                    _ => string.Empty,
                } : MTFilter.TvRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "TV-Y" => "TV-Y",
                    "TV-Y7" => "TV-Y7",
                    "TV-G" => "TV-G",
                    "TV-PG" => "TV-PG",
                    "TV-14" => "TV-14",
                    "TV-MA" => "TV-MA",
                    _ => string.Empty,
                };

                // The page index is incremented before the request is sent, and each page asks for
                // 20 items.
                MbpInterface.User_watched_plan_list_v2Async(0, ++Loading!.IndexPage, 20, type, orderby, filterYear, filterCategories, country, quality, ratings).ContinueWith(t =>
                {
                    // Items are read from the response's "list" field. A null result means the
                    // request or the parsing gave nothing usable.
                    var lst = IFHandle.Analyze<List<MTDetailWaitingModel>?>(t.Result, out _, "list");
                    if (lst != null)
                    {
                        if (isMore == false)
                        {
                            // The first page replaces the collection, which also removes the
                            // skeleton placeholders.
                            LstMovies = new (lst);
                        }
                        else
                        {
                            // Appending goes through the UI dispatcher, because this continuation
                            // may run off the UI thread while the collection is bound to the view.
                            System.Windows.Application.Current.Dispatcher.Invoke(()=> LstMovies!.AddRange(lst));
                        }

                        // A short page ends paging. With 20 requested and 13 returned, IsLastPage
                        // is set and Lst_scrollChanged stops asking for more.
                        if (lst.Count < 20)
                        {
                            Loading.IsLastPage = true;
                        }
                    }
                    else
                    {
                        // On failure the index is rolled back, so the next attempt requests the
                        // same page.
                        Loading.IndexPage--;
                    }
                    // Both flags clear whatever the outcome, which reopens the check at the top of
                    // this method.
                    Loading.IsLoading = false;
                    Loading.IsLoadingMore = false;
                });
            }
        }

        private void In_return(object p)
        {
            // Goes back in the journal of the library region, not the main region.
            _regionManager.Regions[PrismManager.MyLibraryViewRegionName].NavigationService.Journal.GoBack();
        }

        private void Lst_scrollChanged(object p)
        {
            // Loads more only while pages remain and UIHelper reports that the scroll position is
            // at the bottom or that the content leaves free space.
            if (Loading?.IsLastPage == false && UIHelper.IsScrollToBottomOrHasSpace(p))
            {
                Movie_list(true);
            }
        }
    }
}
