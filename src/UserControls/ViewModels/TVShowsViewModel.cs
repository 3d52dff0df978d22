/*
 * Drives a TV show listing page: it loads pages of show items from the remote interface and shows
 * them in LstMovies, using either a selected top-list entry, a single category passed in on
 * navigation, or the user's filter settings in MTFilter. A first load fills the list with skeleton
 * placeholders, and scrolling to the bottom appends further pages. Messages go through the
 * MessageSentEvent aggregator: this class asks the main window to open or close the filter dialog
 * and to navigate to a detail view, and it receives the dialog's "FilterCompleted" result. On
 * navigation, FilterReset, Top_list and Movie_list run in that order. TopListItem, CatListItem,
 * MTFilter and the Loading page state together decide what each request asks for.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DalroTia.Resources.Commands;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.ViewModels
{
    class TVShowsViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Used both to subscribe to messages addressed to this view model and to publish requests
        /// to the main window and the view.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Created lazily, but a full reload in Movie_list swaps in a new instance, so the page
        /// index and flags start again from that instance's defaults.
        /// </summary>
        public LoadingMoreModel Loading
        {
            get => _loading ??= new LoadingMoreModel();
            set => SetProperty(ref _loading, value);
        }

        public ObservableCollection<MTDetailModel> LstMovies
        {
            get => _lstMovies;
            set => SetProperty(ref _lstMovies, value);
        }

        public List<TopListItem> TopList
        {
            get => _topList;
            set => SetProperty(ref _topList, value);
        }

        /// <summary>
        /// When non-null, Movie_list asks for this top list instead of applying the filter; changes
        /// raise no property notification.
        /// </summary>
        public TopListItem TopListItem { get; set; }

        /// <summary>
        /// When set, its id replaces the filter's category selection in Movie_list, and FilterReset
        /// re-selects it in MTFilter.CatList.
        /// </summary>
        public CatListItem CatListItem { get; set; }

        public MTFilterModel MTFilter
        {
            get => _mTFilter ??= new MTFilterModel();
            set => SetProperty(ref _mTFilter, value);
        }

        /// <summary>
        /// True while the filter differs from the defaults that FilterReset sets, or when the page
        /// was opened for one category.
        /// </summary>
        public bool FilterEdited
        {
            get { return _filterEdited; }
            set { SetProperty(ref _filterEdited, value); }
        }

        public TVShowsViewModel(IEventAggregator eventAggregator)
        {
            // Pointer position at mouse-down, captured by both command lambdas below so a click
            // can be told apart from a drag.
            Point start = default;
            _eventAggregator = eventAggregator;
            // Only messages whose Key equals this view model's key reach OnMessageReceived; the
            // handler runs on the publisher's thread and the subscription holds a weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.TVShowsViewModel));

            LstItemMouseDownCommand = new DelegateCommand<object>(p =>
            {
                // 記錄拖動的起始位置
                start = Mouse.GetPosition(null);
            });
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // 判斷是否要啟動拖動行為
                var diff = Mouse.GetPosition(null) - start;
                // Navigates only if the pointer moved less than the system drag distance on both
                // axes; for example, with a horizontal threshold of 4 and a 10 px horizontal move,
                // the release counts as a drag and nothing happens.
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    //導航到另一頁
                    if (p is MTDetailModel item)
                    {
                        // The main window gets the region name mapped to the detail view plus the
                        // clicked item under "value".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, PrismManager.TVDetailView }, { "value", item } }));
                    }
                }
            });
#pragma warning disable CS8622 // 參考型別 'EventHandler' 屬性與目標參數 'handler' 的可為 Null 性不符 (可能是因為可為 Null 性的轉折)
            FilterDialogCommand = new DelegateCommand<object>(FilterDialogCommandExecute);
#pragma warning restore CS8622 // 參考型別 'EventHandler' 屬性與目標參數 'handler' 的可為 Null 性不符 (可能是因為可為 Null 性的轉折)
            FilterCompletedCommand = new DelegateCommand<object>(p =>
            {
                // Ignores top-list clicks while a page request is running, so the selection cannot
                // change mid-load.
                if (Loading.IsLoading || Loading.IsLoadingMore)
                {
                    return;
                }

                if (p is TopListItem item && TopList != null)
                {
                    // 判斷是否要啟動拖動行為
                    var diff = Mouse.GetPosition(null) - start;
                    if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        // IsSelected acts as three states: clicking the selected entry sets every
                        // entry to null (no choice), otherwise every entry goes to false and only
                        // the clicked one to true.
                        if (item.IsSelected == true)
                        {
                            foreach (var l in TopList)
                            {
                                l.IsSelected = null;
                            }

                            TopListItem = null;
                        }
                        else
                        {
                            foreach (var l in TopList)
                            {
                                l.IsSelected = false;
                            }

                            TopListItem = item;
                            TopListItem.IsSelected = true;
                        }

                        // Choosing or clearing a top list drops any category and filter edits,
                        // resets the filter to its defaults and reloads from the first page.
                        FilterEdited = false;
                        CatListItem = null;
                        FilterReset();
                        Movie_list();
                    }
                }
            });
#pragma warning disable CS8622 // 參考型別 'EventHandler' 屬性與目標參數 'handler' 的可為 Null 性不符 (可能是因為可為 Null 性的轉折)
            LstScrollChangedCommand = new DelegateCommand<object>(LstScrollChangedCommandExecuteAsync);
#pragma warning restore CS8622 // 參考型別 'EventHandler' 屬性與目標參數 'handler' 的可為 Null 性不符 (可能是因為可為 Null 性的轉折)
        }

        #region ICommand Property

        public DelegateCommand<object> LstItemMouseDownCommand { get; set; }

        public DelegateCommand<object> NavigateDetailCommand { get; set; }

        public DelegateCommand<object> FilterDialogCommand { get; set; }

        public DelegateCommand<object> FilterCompletedCommand { get; set; }

        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        #endregion ICommand Property

        #region Command Method

        /// <summary>
        /// With isMore false it resets paging and replaces the list; with isMore true it fetches
        /// the next page and appends it.
        /// </summary>
        private async void Movie_list(bool isMore = false)
        {
            // Only one request at a time; a second call during loading is dropped, not queued.
            if (Loading.IsLoading || Loading.IsLoadingMore)
            {
                return;
            }

            if (isMore)
            {
                Loading.IsLoadingMore = true;
            }
            else
            {
                Loading = new LoadingMoreModel() { IsLoading = true };

                // Enumerable.Repeat puts the same placeholder object in all 28 slots until the
                // real page replaces the collection.
                LstMovies = new ObservableCollection<MTDetailModel>(Enumerable.Repeat(new MTDetailModel { IsSkeletonScreen = true }, 28));

                // Asks the view to scroll back to the top because the list content is being
                // replaced.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVShowsView, new Dictionary<string, object>() { { "ScrollToTop", null } }));
            }

            //null or ''
            string? imdb_range = (MTFilter.Imdb != null && (MTFilter.Imdb.Start != 0 || MTFilter.Imdb.End != 10)) ? $"{MTFilter.Imdb.Start:N1}-{MTFilter.Imdb.End:N1}" : string.Empty;
            // Ranges are sent only when they differ from the full default range; for example
            // Tomato 60–100 gives "60-100", while 0–100 gives an empty string. Imdb works the same
            // way with one decimal in the current culture's number format.
            string? tomato_meter_range = (MTFilter.Tomato != null && (MTFilter.Tomato.Start != 0 || MTFilter.Tomato.End != 100)) ? $"{MTFilter.Tomato.Start:N0}-{MTFilter.Tomato.End:N0}" : string.Empty;
            // Year range defaults to 1900 through the current year; 2000–2010 is sent as
            // "2000-2010".
            string? year_range = (MTFilter.Year != null && (MTFilter.Year.Start != 1900 || MTFilter.Year.End != DateTime.Now.Year)) ? $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}" : string.Empty;
            //指定model欄位預設值
            var orderby = MTFilter.Orderby?.FirstOrDefault(x => x.IsSelected)?.Name switch
            {
                "Added" => "add",
                "Imdb" => "rating",
                "RottenTomatoes" => "tomato_meter",
                "View" => "view",
                _ => "add",
            };
            //指定model欄位預設值
            var tv_ratings = MTFilter.TvRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
            {
                "TV-Y" => "TV-Y",
                "TV-Y7" => "TV-Y7",
                "TV-G" => "TV-G",
                "TV-PG" => "TV-PG",
                "TV-14" => "TV-14",
                "TV-MA" => "TV-MA",
                "Not Rated" => "empty",
                _ => string.Empty,
            };

            // A single CatListItem id wins; otherwise every selected category id is sent, or an
            // empty array if none is selected or the list has not loaded.
            var cat = CatListItem == null
            ? MTFilter.CatList?.Count(x => x.IsSelected) > 0 ? MTFilter.CatList.Cast<CatListItem>().Where(item => item.IsSelected).Select(item => item.id).ToArray() : Array.Empty<int>()
            : [CatListItem.id];

            // If the first selected country is "All", or nothing is selected (null compared with
            // false fails), no country is sent; otherwise every selected country name is sent.
            var country = MTFilter.CountryList?.country_list?.FirstOrDefault(x => x.IsSelected)?.country.Equals("All") == false
            ? MTFilter.CountryList.country_list.Cast<Country_listItem>().Where(item => item.IsSelected).Select(item => item.country).ToArray() : Array.Empty<string>();

            string json = string.Empty;
            if (TopListItem != null)
            {
                // The page index is incremented before the request, so the first full load asks
                // for the page after the new instance's starting value.
                json = await MbpInterface.Top_list_MovieTvAsync(type: 2, top: TopListItem.id, page: ++Loading.IndexPage, page_size: 50);
            }
            else
            {
                json = await MbpInterface.TV_list_v2Async(page: ++Loading.IndexPage, page_size: 50, orderby: orderby, tv_ratings: tv_ratings, year_range: year_range, cat: cat, country: country, imdb_range: imdb_range, tomato_meter_range: tomato_meter_range);
            }
            // A null result means the response could not be parsed into the list type.
            var list = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(json, out _);
            if (list != null)
            {
                if (isMore)
                {
                    // An empty extra page marks the last page, which stops
                    // LstScrollChangedCommandExecuteAsync from asking for more.
                    if (list.Count > 0)
                    {
                        LstMovies.AddRange(list);
                    }
                    else
                    {
                        Loading.IsLastPage = true;
                    }
                }
                else
                {
                    // Replaces the skeleton placeholders with the real first page.
                    LstMovies = list;
                    Loading.IsLoading = false;
                }
            }
            else
            {
                // Rolls the page index back so the next attempt asks for the same page again.
                Loading.IndexPage--;
                Loading.IsLoading = false;
            }
            // Cleared after both success and failure so a later scroll can retry.
            if (isMore)
            {
                Loading.IsLoadingMore = false;
            }

        }

        private void FilterDialogCommandExecute(object p)
        {
            // Passes the MTFilter instance itself, so the dialog works on the same object that
            // Movie_list later reads.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", true }, { "Filter", MTFilter } }));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            // Any string result closes the dialog, clears the top-list choice and category, and
            // reloads; only "RESET" and "OK" also change the filter state.
            if (message.Value?.ContainsKey("FilterCompleted") == true)
            {
                if (message.Value["FilterCompleted"] is string filter)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", false } }));

                    // Filter results and top lists are exclusive, so any top-list selection is
                    // cleared before reloading.
                    Top_list();

                    CatListItem = null;
                    if (filter.Equals("RESET"))
                    {
                        FilterReset();
                        FilterEdited = false;
                    }
                    else if (filter.Equals("OK"))
                    {
                        // FilterEdited stays false only when every section matches FilterReset's
                        // defaults: no category, the first country ("All") selected, the first
                        // sort option selected, full Imdb, Tomato and year ranges, and no rating.
                        // If any section is null, the whole check fails and FilterEdited becomes
                        // true.
                        if (MTFilter.CatList?.Count(x => x.IsSelected) == 0
                            && MTFilter.CountryList?.country_list?.FirstOrDefault()?.IsSelected == true
                            && MTFilter.Orderby?.First().IsSelected == true
                            && MTFilter.Imdb?.Start == 0
                            && MTFilter.Imdb.End == 10
                            && MTFilter.Tomato?.Start == 0
                            && MTFilter.Tomato.End == 100
                            && MTFilter.TvRatings?.Any(x => x.IsSelected) == false
                            && MTFilter.Year?.Start == 1900
                            && MTFilter.Year.End == DateTime.Now.Year)
                        {
                            FilterEdited = false;
                        }
                        else
                        {
                            FilterEdited = true;
                        }
                    }

                    Movie_list();
                }
            }
        }

        /// <summary>
        /// Sort options, ratings and ranges are rebuilt each time; category and country lists are
        /// fetched once and afterwards only have their selections cleared.
        /// </summary>
        private void FilterReset()
        {
            MTFilter.Orderby =
                [
                    new MTFilterItemModel(){ Name="Added", IsSelected=true},
                    new MTFilterItemModel(){ Name="Imdb"},
                    new MTFilterItemModel(){ Name="RottenTomatoes"},
                    new MTFilterItemModel(){ Name="View"},
                ];
            MTFilter.Imdb = new MTFilterRangeModel() { Start = 0, End = 10 };
            MTFilter.Tomato = new MTFilterRangeModel() { Start = 0, End = 100 };
            MTFilter.TvRatings =
                [
                    new MTFilterItemModel(){ Name="TV-Y"},
                    new MTFilterItemModel(){ Name="TV-Y7"},
                    new MTFilterItemModel(){ Name="TV-G"},
                    new MTFilterItemModel(){ Name="TV-PG"},
                    new MTFilterItemModel(){ Name="TV-14"},
                    new MTFilterItemModel(){ Name="TV-MA"},
                    new MTFilterItemModel(){ Name="Not Rated"},
                ];
            MTFilter.Year = new MTFilterRangeModel() { Start = 1900, End = DateTime.Now.Year };

            if (MTFilter.CatList == null)
            {
                // The fetch finishes in a continuation after FilterReset returns, so a Movie_list
                // call made right after may still see a null CatList; the first returned entry is
                // removed before storing.
                MbpInterface.Cat_listAsync().ContinueWith(t =>
                {
                    List<CatListItem>? list = IFHandle.Analyze<List<CatListItem>>(t.Result, out _);
                    if (list != null)
                    {
                        list.Remove(list.First());
                        MTFilter.CatList = list;
                    }
                });
            }
            else
            {
                foreach (var item in MTFilter.CatList.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }
            }

            // Re-selects the category passed in on navigation; if the category list is still
            // loading, nothing is selected.
            if (CatListItem != null)
            {
                var cat = MTFilter.CatList?.FirstOrDefault(x => x.id == CatListItem.id);
                if (cat != null)
                {
                    cat.IsSelected = true;
                }
            }

            if (MTFilter.CountryList?.country_list == null)
            {
                MbpInterface.Movie_country_listAsync(2).ContinueWith(t =>
                {
                    Country_list? list = IFHandle.Analyze<Country_list>(t.Result, out _);
                    if (list != null)
                    {
                        // A selected "All" entry is put first, then the first ten entries, "All"
                        // included, become country_list_important.
                        list.country_list?.Insert(0, new Country_listItem() { IsSelected = true, country = "All", icon = "" });
                        list.country_list_important = list.country_list?.GetRange(0, 10);
                        MTFilter.CountryList = list;
                    }
                });
            }
            else
            {
                foreach (var item in MTFilter.CountryList.country_list.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }

                // After clearing, the first entry, "All" when loaded as above, is selected again
                // so the default means no country filter.
                MTFilter.CountryList.country_list.First().IsSelected = true;
            }
        }

        /// <summary>
        /// Loads the top lists once; later calls only clear the current top-list selection.
        /// </summary>
        private void Top_list()
        {
            if (TopList == null)
            {
                MbpInterface.Top_listAsync(type: 2).ContinueWith(t =>
                {
                    List<TopListItem>? list = IFHandle.Analyze<List<TopListItem>>(t.Result, out _);
                    if (list != null)
                    {
                        int index = 0;
                        foreach (var item in list)
                        {
                            // Backgrounds cycle through twelve brush resources; the 13th item
                            // (index 12) gets "Border.0.Background" again.
                            item.Brush = Application.Current.FindResource($"Border.{(index++) % 12}.Background") as System.Windows.Media.LinearGradientBrush;
                        }

                        TopList = list;
                    }
                });
            }
            else
            {
                TopListItem = null;
                foreach (var item in TopList)
                {
                    item.IsSelected = null;
                }
            }
        }

        private void LstScrollChangedCommandExecuteAsync(object p)
        {
            //加载更多
            if (LstMovies != null && !Loading.IsLastPage)
            {
                // Loads the next page only once a first list exists, the last page has not been
                // reached, and the helper reports the scroll at the bottom or the list leaving
                // free space.
                if (UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Movie_list(isMore: true);
                }
            }
        }
        #endregion Command Method

        #region INavigationAware

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true makes the region reuse this instance, so the list and filter survive
            // navigating away and back.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Opening with an FTDetailModel shows that item's category: its id becomes the
            // category, the filter counts as edited, and everything reloads.
            if (navigationContext.Parameters.GetValue<object>("value") is FTDetailModel item)
            {
                CatListItem = new CatListItem() { id = item.id };
                FilterEdited = true;
                FilterReset();
                Top_list();
                Movie_list();
            }
            else
            {
                // Without a category, data loads only on the first visit; later visits keep the
                // existing list.
                if (LstMovies == null)
                {
                    FilterReset();
                    Top_list();
                    Movie_list();
                }
            }
        }

        #endregion INavigationAware

        private ObservableCollection<MTDetailModel>? _lstMovies;
        private List<TopListItem>? _topList;
        private LoadingMoreModel? _loading;
        private bool _filterEdited;
        private MTFilterModel? _mTFilter;
    }
}
