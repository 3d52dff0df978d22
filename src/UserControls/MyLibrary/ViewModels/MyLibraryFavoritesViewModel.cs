/*
 * Shows the user's favorites list and lets the user filter it, export it and open an item's detail
 * page. It listens for messages addressed to its own key: "Export" opens a dialog, "FilterDialog"
 * sends the shared MTFilter to the main window's filter panel, and "FilterCompleted" closes that
 * panel, updates FilterEdited and reloads. FilterReset fills MTFilter with defaults, and
 * Movie_list turns MTFilter into query strings for Movie_collect_listAsync. Each navigation to the
 * page sends FilterEdited to MyLibraryViewModel and reloads. Defaults are applied only while
 * LstMovies is still null, and leaving the page sends null in place of the flag.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels
{
    internal class MyLibraryFavoritesViewModel : BindableBase, INavigationAware
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private MTFilterModel? _mTFilter;
        private LoadingMoreModel? _loading;
        private List<MTDetailModel>? _lstMovies;

        /// <summary>
        /// Is true after "OK" when any filter differs from the FilterReset defaults, false after
        /// "RESET" or when every filter matches them.
        /// </summary>
        public bool FilterEdited { get; set; }
        public MTFilterModel MTFilter
        {
            // The filter is created lazily, so callers never see null.
            get { return _mTFilter ??= new MTFilterModel(); }
            set { SetProperty(ref _mTFilter, value); }
        }
        public LoadingMoreModel Loading
        {
            get { return _loading ??= new LoadingMoreModel(); }
            set { SetProperty(ref _loading, value); }
        }
        public List<MTDetailModel>? LstMovies
        {
            get { return _lstMovies; }
            set { SetProperty(ref _lstMovies, value); }
        }

        public MyLibraryFavoritesViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            // The closure captures Start, so the command's two calls share it: a null parameter
            // records the press position, and a later non-null call measures movement from that
            // point.
            Point Start = default;
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // The predicate lets only messages keyed to this view model reach OnMessageReceived,
            // and the handler runs on the publisher's thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MyLibraryFavoritesViewModel));

            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                if (p == null)
                {
                    Start = Mouse.GetPosition(null);
                    return;
                }

                Point End = Mouse.GetPosition(null);
                Vector movement = End - Start;
                // It counts as a click only if movement on both axes is below the system drag
                // thresholds. With thresholds of 4, a move of (3, 1) navigates, while a move of
                // (10, 0) is a drag and does nothing.
                if (Math.Abs(movement.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(movement.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    if (p is MTDetailModel movieDetailModel)
                    {
                        // When box_type is 1 the main window opens the movie detail view, and any
                        // other value opens the TV detail view; the item itself goes under
                        // "value".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
                        {
                            { PrismManager.MainViewRegionName, movieDetailModel.box_type==1?PrismManager.MovieDetailView:PrismManager.TVDetailView },
                            { "value",movieDetailModel
                            }
                        }));
                    }
                }
            });
        }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? valuePairs = message.Value;
            if (valuePairs != null)
            {
                //处理导出
                if (valuePairs.ContainsKey("Export"))
                {
                    // The selected type name is mapped to box_type: "All", an unknown name or no
                    // selection gives 0.
                    int box_type = MTFilter.Type?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "Movies" => 1,
                        "TV Shows" => 2,
                        _ => 0,
                    };

                    // The dialog's result is ignored.
                    _dialog.ShowDialog(PrismManager.LibraryExportView, new DialogParameters
                    {
                        { "source","collect"},
                        { "box_type",box_type },
                    }, _ => { });
                    return;
                }

                //处理筛选结果
                if (valuePairs.GetValueOrDefault("FilterCompleted") is string completed)
                {
                    // The filter panel is closed first, whatever the completion value is.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", false } }));

                    if (completed.Equals("RESET"))
                    {
                        FilterReset();
                        FilterEdited = false;
                    }
                    else if (completed.Equals("OK"))
                    {
                        // This compares every filter with what FilterReset sets, and each default
                        // is the first item of its list. If any lookup along the way is null, such
                        // as a category list still loading, the comparison fails and FilterEdited
                        // becomes true.
                        if (MTFilter.CatListSingle?.Count(x => x.IsSelected) == 0 && MTFilter.CountryListSingle?.country_list?.FirstOrDefault()?.IsSelected == true && MTFilter.Type?.First().IsSelected == true && MTFilter.Orderby?.First().IsSelected == true && MTFilter.Year?.Start == 1900 && MTFilter.Year.End == DateTime.Now.Year && MTFilter.MovieRatings == null && MTFilter.TvRatings == null && MTFilter.Quality == null)
                        {
                            FilterEdited = false;
                        }
                        else
                        {
                            FilterEdited = true;
                        }
                    }

                    // A completion value other than "RESET" or "OK" leaves FilterEdited unchanged,
                    // but the flag is still published and the list reloaded.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { "FilterEdited", FilterEdited } }));
                    Movie_list();
                    return;
                }

                //显示筛选
                if (valuePairs.ContainsKey("FilterDialog"))
                {
                    // The panel gets this same MTFilter instance, so edits made there change this
                    // object directly.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { "FilterOpen", true }, { "Filter", MTFilter } }));
                    return;
                }
            }
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance, so the filter state and the loaded list
        /// carry over between visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Null tells MyLibraryViewModel that no favorites filter state applies once this page
            // is left.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { "FilterEdited", null } }));
        }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>() { { "FilterEdited", FilterEdited } }));

            // Movie_list replaces LstMovies with placeholders before its first await, so this
            // branch runs only until the first load starts.
            if (LstMovies == null)
            {
                FilterReset();
            }

            Movie_list();
        }

        private void FilterReset()
        {
            // The selected first item of each list is the default that the "OK" check and
            // Movie_list treat as "no filter".
            MTFilter.Type = new List<MTFilterItemModel>()
            {
                 new MTFilterItemModel() { Name = "All" ,IsSelected=true },
                 new MTFilterItemModel() { Name = "Movies" },
                 new MTFilterItemModel() { Name = "TV Shows" }
            };
            MTFilter.Orderby = new List<MTFilterItemModel>()
            {
                 new MTFilterItemModel() { Name = "Default" ,IsSelected=true },
                 new MTFilterItemModel() { Name = "Added" },
                 new MTFilterItemModel() { Name = "Name"},
                 new MTFilterItemModel() { Name = "Released" }
            };

            // A range of 1900 to the current year means no year filter.
            MTFilter.Year = new MTFilterRangeModel() { Start = 1900, End = DateTime.Now.Year };
            MTFilter.MovieRatings = null;
            MTFilter.TvRatings = null;
            MTFilter.Quality = null;

            if (MTFilter.CatListSingle == null)
            {
                // The categories load in the background and are stored from a continuation. The
                // Movie_list call that follows FilterReset can therefore run before CatListSingle
                // is set, and it then sends an empty cat_id.
                MbpInterface.Cat_listAsync().ContinueWith(t =>
                {
                    List<CatListItem>? cats = IFHandle.Analyze<List<CatListItem>>(t.Result, out _);
                    if (cats != null)
                    {
                        // The first returned category is dropped before the list is stored.
                        cats.Remove(cats.First());
                        MTFilter.CatListSingle = cats;
                    }
                });
            }
            else
            {
                // When categories are already loaded, only their selection is cleared.
                foreach (CatListItem item in MTFilter.CatListSingle.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }
            }

            if (MTFilter.CountryListSingle?.country_list == null)
            {
                MbpInterface.Movie_country_listAsync(1).ContinueWith(t =>
                {
                    Country_list? country = IFHandle.Analyze<Country_list>(t.Result, out _);
                    if (country != null)
                    {
                        // An "All" entry is added at index 0 and selected, so First() returns it
                        // later.
                        country.country_list?.Insert(0, new Country_listItem() { IsSelected = true, country = "All", icon = "" });
                        // The first ten entries, "All" included, become the important list;
                        // GetRange needs at least ten entries after the insert.
                        country.country_list_important = country.country_list?.GetRange(0, 10);
                        MTFilter.CountryListSingle = country;
                    }
                });
            }
            else
            {
                foreach (Country_listItem item in MTFilter.CountryListSingle.country_list.Where(x => x.IsSelected))
                {
                    item.IsSelected = false;
                }
                // The "All" entry at index 0 is selected again to restore the default.
                MTFilter.CountryListSingle.country_list.First().IsSelected = true;
            }
        }

        private async void Movie_list()
        {
            // A call made while a load is running is ignored, so a filter change made during a
            // load does not start another request.
            if (!Loading.IsLoading)
            {
                Loading.IsLoading = true;
                // It shows 24 placeholder rows, all the same instance, until the response arrives.
                LstMovies = Enumerable.Repeat(new MTDetailModel() { IsSkeletonScreen = true }, 24).ToList();

                int box_type = MTFilter.Type?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "All" => 0,
                    "Movies" => 1,
                    "TV Shows" => 2,
                    _ => 0,
                };

                // "Released" maps by type, so TV Shows gives "episode_released", while All or
                // Movies gives "released".
                string sort = MTFilter.Orderby?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "Default" => "",
                    "Added" => "add_time",
                    "Name" => "name",
                    "Released" => box_type == 2 ? "episode_released" : "released",
                    _ => ""
                };


                // For example, Start 2000 and End 2010 give "2000-2010", printed with no decimal
                // places; the default range or a null range gives an empty string.
                string year = MTFilter.Year == null || (MTFilter.Year.Start == 1900 && MTFilter.Year.End == DateTime.Now.Year)
                    ? string.Empty : $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}";

                // Only the first selected category's id is sent.
                string cat_id = MTFilter.CatListSingle?.Count(x => x.IsSelected) > 0 ? MTFilter.CatListSingle.First(x => x.IsSelected).id.ToString() : "";

                // If "All" or nothing is selected, country is empty; otherwise it holds the
                // selected country's name.
                string country = MTFilter.CountryListSingle?.country_list?.FirstOrDefault(x => x.IsSelected)?.country.Equals("All") == false
                    ? MTFilter.CountryListSingle.country_list.First(x => x.IsSelected).country : "";

                string filter = MTFilter.Quality?.FirstOrDefault(x => x.IsSelected)?.Name switch
                {
                    "BLU-RAY" => "blu-ray",
                    "1080P" => "1080p",
                    "4K" => "4k",
                    "8K" => "8k",
                    _ => string.Empty,
                };

                string rating;
                // Movie ratings win whenever that list is non-null, and TV ratings are read only
                // when MovieRatings is null.
                if (MTFilter.MovieRatings != null)
                {
                    rating = MTFilter.MovieRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "G" => "G",
                        "PG" => "PG",
                        "PG-13" => "PG-13",
                        "R" => "R",
                        "NC-17" => "NC-17",
                        _ => string.Empty,
                    };
                }
                else
                {
                    rating = MTFilter.TvRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
                    {
                        "TV-Y" => "TV-Y",
                        "TV-Y7" => "TV-Y7",
                        "TV-G" => "TV-G",
                        "TV-PG" => "TV-PG",
                        "TV-14" => "TV-14",
                        "TV-MA" => "TV-MA",
                        _ => string.Empty,
                    };
                }

                try
                {
                    // The seven query values are sent in this order, and the parsed response
                    // replaces the placeholders.
                    List<MTDetailModel>? favorites = IFHandle.Analyze<List<MTDetailModel>>(await MbpInterface.Movie_collect_listAsync(box_type, sort, year, cat_id, country, filter, rating), out _);
                    // If the response cannot be parsed, the skeleton list remains until the next
                    // reload.
                    if (favorites != null)
                    {
                        LstMovies = favorites;
                    }
                }
                finally
                {
                    // This runs even if the request throws, so later loads are not blocked.
                    Loading.IsLoading = false;
                }
            }
        }
    }
}
