/*
 * Loads movies in pages of 50 and shows them, either from a chosen top list or from the filter
 * settings. A fresh load first fills the list with 28 skeleton placeholders, and later pages are
 * added when the list scrolls to the bottom. Filter state lives in MTFilter: FilterReset rebuilds
 * its option lists and fetches the categories and countries once, Top_list fetches the top lists
 * once, and Movie_list turns the current state into a request. Navigating to the view, clicking a
 * top-list entry and a "FilterCompleted" message each reset some state and then call Movie_list.
 * Loading holds the page index and the flags that stop two requests from overlapping.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System.Linq;
using System.Collections.Generic;

namespace DalroTia.Resources.UserControls.ViewModels
{
    class MoviesViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Used both to receive this view model's messages and to send requests to the main window
        /// and the view.
        /// </summary>
        readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Created lazily. Movie_list replaces it with a new instance on each fresh load, so the
        /// page index and last-page flag start again from that instance's values.
        /// </summary>
        LoadingMoreModel _loading;
        public LoadingMoreModel Loading { get => _loading ??= new LoadingMoreModel(); set => SetProperty(ref _loading, value); }

        ObservableCollection<MTDetailModel> _lstMovies;
        public ObservableCollection<MTDetailModel> LstMovies { get => _lstMovies; set => SetProperty(ref _lstMovies, value); }

        List<TopListItem> _topList;
        public List<TopListItem> TopList { get => _topList; set => SetProperty(ref _topList, value); }

        /// <summary>
        /// True when the filter differs from its reset defaults, or when a category was forced by
        /// navigation.
        /// </summary>
        bool _filterEdited;
        public bool FilterEdited { get => _filterEdited; set => SetProperty(ref _filterEdited, value); }

        /// <summary>
        /// When set, Movie_list requests this top list and ignores MTFilter completely.
        /// </summary>
        public TopListItem TopListItem { get; set; }
        /// <summary>
        /// Category forced by navigation. In Movie_list it takes precedence over any categories
        /// selected in the filter.
        /// </summary>
        public CatListItem CatListItem { get; set; }

        MTFilterModel _mTFilter;
        public MTFilterModel MTFilter { get => _mTFilter ??= new MTFilterModel(); set => SetProperty(ref _mTFilter, value); }

        public MoviesViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // The filter only passes messages whose Key is PrismManager.MoviesViewModel. The
            // handler runs on the publisher's thread, and because keepSubscriberReferenceAlive is
            // false the subscription holds only a weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MoviesViewModel));

            // Both click lambdas capture Start, which is set on mouse-down. Movement smaller than
            // the system drag distance counts as a click, so a drag or scroll does not trigger
            // anything: a 2-pixel move against a 4-pixel minimum still counts.
            Point Start = default;
            LstItemMouseDownCommand = new DelegateCommand<object>(p => Start = Mouse.GetPosition(null));
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                Vector diff = Mouse.GetPosition(null) - Start;
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    // Asks the main window to show the detail view in its main region and passes
                    // the clicked movie as "value".
                    if (p is MTDetailModel item)
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
                        {
                            {PrismManager.MainViewRegionName, PrismManager.MovieDetailView},{"value",item }
                        }));
                }
            });
            // Passes the same MTFilter instance to the dialog, so the dialog's edits change this
            // object directly.
            FilterDialogCommand = new DelegateCommand<object>(p => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
            {
                {"FilterOpen", true},{"Filter", MTFilter }
            })));
            FilterCompletedCommand = new DelegateCommand<object>(p =>
            {
                // Clicks are ignored while any load is running, so the selection cannot change
                // during a request.
                if (!Loading.IsLoading && !Loading.IsLoadingMore)
                {
                    if (p is not TopListItem item || TopList == null)
                        return;
                    Vector diff = Mouse.GetPosition(null) - Start;
                    if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                        Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        // Clicking the selected entry sets every entry's IsSelected to null and
                        // clears TopListItem, so the list falls back to the filter query. Choosing
                        // a different entry marks the others false and marks it true.
                        if (item.IsSelected == true)
                        {
                            foreach (var cur in TopList)
                                cur.IsSelected = null;
                            TopListItem = null;
                        }
                        else
                        {
                            foreach (var cur in TopList)
                                cur.IsSelected = false;
                            TopListItem = item;
                            TopListItem.IsSelected = true;
                        }
                        // A top-list choice clears the forced category and the filter, so the two
                        // query modes never mix.
                        FilterEdited = false;
                        CatListItem = null;
                        FilterReset();
                        Movie_list();
                    }
                }
            });
            // Requests the next page when the list reaches the bottom or has empty space, until
            // the last page is reached. Movie_list itself rejects the call if a load is already
            // running.
            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                if (LstMovies != null)
                    if (!Loading.IsLastPage && p.IsScrollToBottomOrHasSpace())
                    {
                        Movie_list(true);
                    }
            });
        }

        public DelegateCommand<object> LstItemMouseDownCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> FilterDialogCommand { get; set; }
        public DelegateCommand<object> FilterCompletedCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> data = message.Value;
            if (data != null && data.ContainsKey("FilterCompleted"))
            {
                // Any string state closes the dialog, clears the top-list selection and drops the
                // forced category before reloading.
                if (data["FilterCompleted"] is string state)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
                    {
                        {"FilterOpen", false}
                    }));
                    Top_list();
                    CatListItem = null;
                    if (state.Equals("RESET"))
                    {
                        FilterReset();
                        FilterEdited = false;
                    }
                    else if (state.Equals("OK"))
                    {
                        // FilterEdited is false only when every part equals the values FilterReset
                        // sets. If a part is null, the check fails and FilterEdited becomes true.
                        FilterEdited = !(MTFilter.CatList?.Count(x => x.IsSelected) == 0
                            && MTFilter.CountryList?.country_list?.FirstOrDefault()?.IsSelected == true
                            && MTFilter.Orderby?.First().IsSelected == true
                            && MTFilter.Imdb?.Start == 0 && MTFilter.Imdb.End == 10
                            && MTFilter.Tomato?.Start == 0 && MTFilter.Tomato.End == 100
                            && MTFilter.MovieRatings?.Any(x => x.IsSelected) == false
                            && MTFilter.Quality?.Any(x => x.IsSelected) == false
                            && MTFilter.Year?.Start == 1900
                            && MTFilter.Year.End == DateTime.Now.Year);
                    }
                    Movie_list();
                }
            }
        }
        #region interface
        /// <summary>
        /// Prism always reuses this instance instead of creating a new view model.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // An FTDetailModel passed as "value" supplies an id that is used as a forced category.
            // The filter is reset and the list reloads with that category.
            if (navigationContext.Parameters.GetValue<object>("value") is FTDetailModel ftDetail)
            {
                CatListItem = new CatListItem { id = ftDetail.id };
                FilterEdited = true;
                FilterReset();
                Top_list();
                Movie_list();
            }
            else if (LstMovies == null)
            {
                FilterReset();
                Top_list();
                Movie_list();
            }
        }
        #endregion interface

        /// <summary>
        /// Restores every filter option to its default: ordered by Released, full IMDb and Tomato
        /// ranges, years from 1900 to the current year. Categories and countries are fetched only
        /// while missing. Their continuations finish later, so on the first call the code below
        /// finds nothing to select. Movie_list still sends the CatListItem id directly.
        /// </summary>
        void FilterReset()
        {
            MTFilter.Orderby = [
                new MTFilterItemModel{ Name = "Released",IsSelected = true},
                new MTFilterItemModel{ Name = "Added"},
                new MTFilterItemModel{ Name = "Imdb"},
                new MTFilterItemModel{ Name = "RottenTomatoes"},
                new MTFilterItemModel{ Name = "View"}
            ];
            MTFilter.Imdb = new MTFilterRangeModel { Start = 0, End = 10 };
            MTFilter.Tomato = new MTFilterRangeModel { Start = 0, End = 100 };
            MTFilter.MovieRatings = [
                new MTFilterItemModel{ Name = "G"},
                new MTFilterItemModel{ Name = "PG"},
                new MTFilterItemModel{ Name = "PG-13"},
                new MTFilterItemModel{ Name = "R"},
                new MTFilterItemModel{ Name = "NC-17"},
                new MTFilterItemModel{ Name = "Not Rated"}
            ];
            MTFilter.Quality = [
                new MTFilterItemModel{ Name = "BLU-RAY"},
                new MTFilterItemModel{ Name = "1080P"},
                new MTFilterItemModel{ Name = "4K"},
                new MTFilterItemModel { Name = "8K" }
            ];
            MTFilter.Year = new MTFilterRangeModel { Start = 1900, End = DateTime.Now.Year };
            if (MTFilter.CatList == null)
            {
                MbpInterface.Cat_listAsync().ContinueWith(t =>
                {
                    var categories = IFHandle.Analyze<List<CatListItem>>(t.Result, out _);
                    if (categories != null)
                    {
                        // Drops the first category returned before the list is stored.
                        categories.Remove(categories.First());
                        MTFilter.CatList = categories;
                    }
                });
            }
            else
            {
                foreach (var item in MTFilter.CatList.Where(item => item.IsSelected)) item.IsSelected = false;
            }

            if (CatListItem != null)
            {
                var cat = MTFilter.CatList?.FirstOrDefault(x => x.id == CatListItem.id);
                if (cat != null)
                    cat.IsSelected = true;
            }

            if (MTFilter.CountryList?.country_list == null)
            {
                MbpInterface.Movie_country_listAsync(1).ContinueWith(t =>
                {
                    var countries = IFHandle.Analyze<Country_list>(t.Result, out _);
                    if (countries != null)
                    {
                        // A selected "All" entry is put at the front. The short list takes the
                        // first ten entries, counting "All".
                        countries.country_list?.Insert(0, new Country_listItem { IsSelected = true, country = "All", icon = "" });
                        countries.country_list_important = countries.country_list?.GetRange(0, 10);
                        MTFilter.CountryList = countries;
                    }
                });
            }
            else
            {
                // Selects the "All" entry again, which sits first because of the insert made at
                // load time.
                foreach (var item in MTFilter.CountryList.country_list.Where(x => x.IsSelected)) item.IsSelected = false;
                MTFilter.CountryList.country_list.First().IsSelected = true;
            }
        }

        /// <summary>
        /// Fetches the top lists once. On later calls it only clears the selection, using null for
        /// "none chosen" as the click handler does.
        /// </summary>
        void Top_list()
        {
            if (TopList == null)
            {
                MbpInterface.Top_listAsync(1).ContinueWith(t =>
                {
                    var topLists = IFHandle.Analyze<List<TopListItem>>(t.Result, out _);
                    if (topLists != null)
                    {
                        int i = 0;
                        foreach (var item in topLists)
                        {
                            // Brushes cycle through twelve resources. For example, the thirteenth
                            // item has i equal to 12 and gets Border.0.Background.
                            item.Brush = Application.Current.FindResource($"Border.{i++ % 12}.Background") as System.Windows.Media.LinearGradientBrush;
                        }
                        TopList = topLists;
                    }
                });
            }
            else
            {
                TopListItem = null;
                foreach (var item in TopList) item.IsSelected = null;
            }
        }

        /// <summary>
        /// Runs as async void, so a failed request is not seen by callers. The guard at the start
        /// drops any call made while a page is still loading.
        /// </summary>
        async void Movie_list(bool isMore = false)
        {
            if (!(Loading.IsLoading || Loading.IsLoadingMore))
            {
                if (isMore)
                    Loading.IsLoadingMore = true;
                else
                {
                    // A fresh load replaces Loading, which resets the paging, and asks the view to
                    // scroll to the top.
                    Loading = new LoadingMoreModel { IsLoading = true };
                    // Enumerable.Repeat yields the same placeholder instance 28 times.
                    LstMovies = new(Enumerable.Repeat(new MTDetailModel { IsSkeletonScreen = true }, 28));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MoviesView, new Dictionary<string, object>
                    {
                        {"ScrollToTop", null}
                    }));
                }

                string res;
                // The page index is incremented before the request, so a fresh load asks for one
                // past the new instance's starting value.
                if (TopListItem != null)
                    res = await MbpInterface.Top_list_MovieTvAsync(1, TopListItem.id, ++Loading.IndexPage, 50);
                else
                {
                    // Default ranges become empty strings, which leaves that criterion out. IMDb
                    // uses one decimal place, so 5 to 8.5 gives "5.0-8.5"; Tomato uses none, for
                    // example "60-100"; years give for example "1990-2005".
                    string imdb = (MTFilter.Imdb != null && (MTFilter.Imdb.Start != 0 || MTFilter.Imdb.End != 10)) ? $"{MTFilter.Imdb.Start:N1}-{MTFilter.Imdb.End:N1}" : string.Empty;
                    string tomato = (MTFilter.Tomato != null && (MTFilter.Tomato.Start != 0 || MTFilter.Tomato.End != 100)) ? $"{MTFilter.Tomato.Start:N0}-{MTFilter.Tomato.End:N0}" : string.Empty;
                    string year = (MTFilter.Year == null || (MTFilter.Year.Start == 1900 && MTFilter.Year.End == DateTime.Now.Year)) ? string.Empty : $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}";
                    // Maps display names to request values. With no selection, the result is
                    // "released".
                    string orderby = MTFilter.Orderby?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "Released" => "released",
                        "Added" => "add",
                        "Imdb" => "rating",
                        "RottenTomatoes" => "tomato_meter",
                        "View" => "view",
                        _ => "released"
                    };
                    // "Not Rated" is sent as "empty". With no selection, an empty string is sent.
                    string movieRating = MTFilter.MovieRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "G" => "G",
                        "PG" => "PG",
                        "PG-13" => "PG-13",
                        "R" => "R",
                        "NC-17" => "NC-17",
                        "Not Rated" => "empty",
                        _ => string.Empty
                    };
                    string quality = MTFilter.Quality?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "BLU-RAY" => "blu-ray",
                        "1080P" => "1080p",
                        "4K" => "4k",
                        "8K" => "8k",
                        _ => string.Empty
                    };
                    // A forced category wins. Otherwise the ids of all selected categories are
                    // sent, or an empty array if none are selected.
                    int[] category = CatListItem != null ? [CatListItem.id] : MTFilter.CatList?.Count(x => x.IsSelected) > 0 ? MTFilter.CatList.Cast<CatListItem>().Where(item => item.IsSelected).Select(item => item.id).ToArray() : Array.Empty<int>();
                    // Country names are sent only when the first selected entry is not "All". If
                    // "All" is selected or nothing is, an empty array is sent.
                    string[] country = MTFilter.CountryList?.country_list?.FirstOrDefault(x => x.IsSelected)?.country.Equals("All") == false ? (MTFilter.CountryList.country_list.Cast<Country_listItem>().Where(item => item.IsSelected).Select(item => item.country).ToArray()) : Array.Empty<string>();
                    res = await MbpInterface.Movie_list_v2Async(++Loading.IndexPage, 50, orderby, movieRating, quality, year, category, country, imdb, tomato);
                }

                // If the response cannot be parsed, the index is moved back so the same page is
                // requested next time.
                var list = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(res, out _);
                if (list != null)
                {
                    if (isMore)
                    {
                        // An empty page sets the last-page flag, which stops further scroll loads.
                        if (list.Count > 0)
                            LstMovies.AddRange(list);
                        else Loading.IsLastPage = true;
                    }
                    else
                    {
                        LstMovies = list;
                    }
                }
                else --Loading.IndexPage;

                // Clears the flag set at the start, on the current Loading instance.
                if (isMore) Loading.IsLoadingMore = false;
                else Loading.IsLoading = false;
            }
        }
    }
}
