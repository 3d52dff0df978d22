/*
 * Runs a search page that shows three result lists for one keyword: actors, playlists, and movies
 * or TV shows. Navigating here with a keyword resets the filter and calls Movie_list, which loads
 * the first page of each list. ItemsLoadMoreCommand appends later pages. Actors and playlists page
 * through a loading dialog, and movies load in the background when the list is scrolled to the
 * bottom. FilterDialogCommand hands MTFilter to the main window, and OnMessageReceived handles the
 * reply, recomputes FilterEdited and reloads. Each list has a LoadingMoreModel whose IndexPage
 * holds the last page requested.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.FirstLevel.ViewModels;

using Extensions;
using System;

/// <summary>
/// Kept alive in its region and reused for the same keyword, so its lists and filter state persist
/// between visits.
/// </summary>
internal class SearchViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    #region VARIABLE

    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;

    /// <summary>
    /// Keyword of the current search. It is empty until the first navigation with a string "value",
    /// and while empty IsNavigationTarget returns false when no keyword is passed.
    /// </summary>
    private string TextSearch { get; set; } = string.Empty;

    private bool _filterEdited;

    public bool FilterEdited
    {
        get => _filterEdited;
        set => SetProperty(ref _filterEdited, value);
    }
    private MTFilterModel _mTFilter;

    public MTFilterModel MTFilter
    {
        // Created on first read, so Movie_list and FilterReset can use it without a null check;
        // the instance returned here is the one published by FilterDialogCommand.
        get => _mTFilter ??= new MTFilterModel();
        set => SetProperty(ref _mTFilter, value);
    }

    private LoadingMoreModel _loadingActors;
    public LoadingMoreModel LoadingActors
    {
        get => _loadingActors ??= new LoadingMoreModel();
        set => SetProperty(ref _loadingActors, value);
    }

    private ObservableCollection<ActorModel> _lstActors;
    public ObservableCollection<ActorModel> LstActors
    {
        // Has no lazy default, unlike LstMovies. It is null until the first actor fetch finishes,
        // and it is set to null again while FilterEdited is true.
        get => _lstActors;
        set => SetProperty(ref _lstActors, value);
    }

    private LoadingMoreModel _loadingPlaylists;
    public LoadingMoreModel LoadingPlaylists
    {
        get => _loadingPlaylists ??= new LoadingMoreModel();
        set => SetProperty(ref _loadingPlaylists, value);
    }

    private ObservableCollection<PlaylistDetailModel> _lstPlaylists;
    public ObservableCollection<PlaylistDetailModel> LstPlaylists
    {
        get => _lstPlaylists;
        set => SetProperty(ref _lstPlaylists, value);
    }

    private LoadingMoreModel _loadingMovies;
    public LoadingMoreModel LoadingMovies
    {
        get => _loadingMovies ??= new LoadingMoreModel();
        set => SetProperty(ref _loadingMovies, value);
    }

    private ObservableCollection<MTDetailModel> _lstMovies;
    public ObservableCollection<MTDetailModel> LstMovies
    {
        // Falls back to an empty collection, so the count checks in ItemsLoadMoreCommand and
        // OnNavigatedTo see zero rather than null before the first load.
        get => _lstMovies ??= new ObservableCollection<MTDetailModel>();
        set => SetProperty(ref _lstMovies, value);
    }

    #endregion
    #region INITIALIZE

    public SearchViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // The filter passes only messages keyed to this view model. The handler runs on the
        // publisher's thread, and passing false means Prism holds only a weak reference to the
        // subscriber.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.SearchViewModel));

        // Captured by the lambda so the position recorded by the null call survives until the call
        // that carries the item.
        var start = new Point();
        NavigateDetailCommand = new DelegateCommand<object>(p =>
        {
            if (p == null)
            {
                start = Mouse.GetPosition(null);
            }
            else
            {
                var end = Mouse.GetPosition(null);
                // Example: start (100,100) and end (102,101) give offset (2,1). If both minimum
                // drag distances are 4, neither axis reaches its limit, so the gesture counts as a
                // click and not a drag.
                var offset = end - start;
                if (!(Math.Abs(offset.X) >= SystemParameters.MinimumHorizontalDragDistance) &&
                    !(Math.Abs(offset.Y) >= SystemParameters.MinimumVerticalDragDistance))
                {
                    if (p is MTDetailModel model)
                    {
                        // A box_type of 1 opens the movie detail view and any other value opens
                        // the TV detail view; the item travels under "value".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, model.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView }, { "value", model } }));
                    }
                    else if (p is PlaylistDetailModel playlist)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView }, { "value", playlist } }));
                    }
                    else if (p is ActorModel actor)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.ActorDetailView }, { "value", actor } }));
                    }
                }
            }
        });

        // The parameter is either the tag "Actor" or "Playlist", or otherwise the scrolling
        // element passed to UIHelper.IsScrollToBottomOrHasSpace.
        ItemsLoadMoreCommand = new DelegateCommand<object>(p =>
        {
            if (p is "Actor")
            {
                // The page index is raised before the request so it names the page being fetched.
                // Every failure path (empty result, parse error, dialog not Yes) lowers it again,
                // so the next attempt retries that same page.
                var dic = new DialogParameters
                {
                    { "task", TextSearch.Search5Async("actor", ++LoadingActors.IndexPage, 20) }
                };
                // The loading dialog is given the running search task, and the callback reads the
                // response text from "request" only when the dialog closes with Yes.
                _dialog.ShowDialog(PrismManager.LoadingView, dic, result =>
                {
                    if (result.Result == ButtonResult.Yes)
                    {
                        // A null result means the response could not be parsed; code then carries
                        // the message shown in the tooltip.
                        var lst = IFHandle.Analyze<ObservableCollection<ActorModel>>(result.Parameters.GetValue<string>("request"), out var code);
                        if (lst != null)
                        {
                            if (lst.Count > 0)
                            {
                                LstActors.AddRange(lst);
                            }
                            else
                            {
                                --LoadingActors.IndexPage;
                                var dic = new DialogParameters
                                {
                                    {"Msg", new CodeMsgModel { code = -1, msg = "No more"} }
                                };
                                _dialog.ShowDialog(PrismManager.TooltipView, dic);
                            }
                        }
                        else
                        {
                            --LoadingActors.IndexPage;
                            var dic = new DialogParameters
                            {
                                { "Msg", code }
                            };
                            _dialog.ShowDialog(PrismManager.TooltipView, dic);
                        }

                    }
                    else
                    {
                        --LoadingActors.IndexPage;
                    }
                });
            }
            else if (p is "Playlist")
            {
                // Mirrors the actor branch for playlists, with its own page counter and the same
                // page size of 20.
                var dic = new DialogParameters
                {
                    { "task", TextSearch.Search5Async("playlists", ++LoadingPlaylists.IndexPage, 20) }
                };
                _dialog.ShowDialog(PrismManager.LoadingView, dic, result =>
                {
                    if (result.Result == ButtonResult.Yes)
                    {
                        var lst = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(result.Parameters.GetValue<string>("request"), out var code);
                        if (lst != null)
                        {
                            if (lst.Count > 0)
                            {
                                LstPlaylists.AddRange(lst);
                            }
                            else
                            {
                                --LoadingPlaylists.IndexPage;
                                var dic = new DialogParameters
                                {
                                    {"Msg", new CodeMsgModel { code = -1, msg = "No more"} }
                                };
                                _dialog.ShowDialog(PrismManager.TooltipView, dic);
                            }
                        }
                        else
                        {
                            --LoadingPlaylists.IndexPage;
                            var dic = new DialogParameters
                            {
                                { "Msg", code }
                            };
                            _dialog.ShowDialog(PrismManager.TooltipView, dic);
                        }

                    }
                    else
                    {
                        --LoadingPlaylists.IndexPage;
                    }
                });
            }
            else
            {
                // Loads more only when movies are already shown, the last page has not been
                // reached, and neither a first load nor a load-more is running, so requests never
                // overlap.
                if (LstMovies?.Count > 0 && !LoadingMovies.IsLastPage && !LoadingMovies.IsLoadingMore && !LoadingMovies.IsLoading)
                    if (UIHelper.IsScrollToBottomOrHasSpace(p))
                    {
                        Movie_list(true);
                    }
            }
        });

        // Only opens the dialog; the outcome arrives later as a "FilterCompleted" message handled
        // by OnMessageReceived.
        FilterDialogCommand = new DelegateCommand<object>(p =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "FilterOpen", true }, { "Filter", MTFilter } }));
        });
    }

    public DelegateCommand<object> NavigateDetailCommand { get; set; }
    public DelegateCommand<object> FilterDialogCommand { get; set; }

    public DelegateCommand<object> ItemsLoadMoreCommand { get; set; }

    /// <summary>
    /// Reacts only to messages whose dictionary holds a string under "FilterCompleted"; any other
    /// message is ignored before anything is published.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is not { } dic)
        {
            return;
        }
        if (!dic.ContainsKey("FilterCompleted"))
        {
            return;
        }

        if ((message.Value["FilterCompleted"] as string) is not { } x)
        {
            return;
        }

        // Asks the main window to close the filter before the list is reloaded, for both known and
        // unknown replies.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "FilterOpen", false } }));

        if (x.Equals("RESET"))
        {
            FilterReset();
            FilterEdited = false;
        }
        else if (x.Equals("OK"))
        {
            // Compares against the defaults set by FilterReset. For example, no category, "All"
            // country, first type and order, years 1900 to the current year and no ratings or
            // quality gives FilterEdited false. A null category list makes Count yield null, so
            // that case counts as edited.
            if (MTFilter.CatListSingle?.Count(x => x.IsSelected) == 0 &&
                MTFilter.CountryListSingle?.country_list?.FirstOrDefault()?.IsSelected == true &&
                MTFilter.Type?.First().IsSelected == true &&
                MTFilter.Orderby?.First().IsSelected == true &&
                MTFilter.Year?.Start == 1900 &&
                MTFilter.Year.End == DateTime.Now.Year &&
                MTFilter.MovieRatings == null &&
                MTFilter.TvRatings == null &&
                MTFilter.Quality == null)
            {
                FilterEdited = false;
            }
            else
            {
                FilterEdited = true;
            }
        }

        // Reloads from the first page for RESET, OK or any other string value.
        Movie_list(false);
    }

    #endregion
    #region FRAMEWORK

    public bool KeepAlive => true;

    /// <summary>
    /// The same keyword reuses this instance. When no keyword is passed, any instance that already
    /// holds a search is reused.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        if (navigationContext.Parameters.GetValue<object>("value") is string keyWord)
        {
            return keyWord.Equals(TextSearch);
        }
        return !string.IsNullOrEmpty(TextSearch);
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {

    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (navigationContext.Parameters.GetValue<object>("value") is string keyWord)
        {
            // Returning to the same keyword with movies already loaded keeps the existing results
            // and filter untouched.
            if (keyWord.Equals(TextSearch))
            {
                if (LstMovies?.Count > 0)
                {
                    return;
                }
            }
            TextSearch = keyWord;
            FilterReset();
            Movie_list(false);
        }
    }

    #endregion
    #region METHOD

    private void FilterReset()
    {
        // The first entry of each list is selected, which is what the default check in
        // OnMessageReceived expects.
        MTFilter.Type = new List<MTFilterItemModel> { new() { Name = "All", IsSelected = true }, new() { Name = "Movies" }, new() { Name = "TV Shows" }};
        MTFilter.Orderby = new List<MTFilterItemModel> { new() { Name = "Default", IsSelected = true }, new() { Name = "View" }, new() { Name = "Added" }, new() { Name = "Name" }, new() { Name = "Released" }};
        MTFilter.Year = new MTFilterRangeModel { Start = 1900, End = DateTime.Now.Year };
        MTFilter.MovieRatings = null;
        MTFilter.TvRatings = null;
        MTFilter.Quality = null;

        if (MTFilter.CatListSingle == null)
        {
            // Categories are fetched only once. The first returned entry is dropped, and the list
            // is assigned on the task's continuation thread.
            MbpInterface.Cat_listAsync().ContinueWith(t =>
            {
                var lst = IFHandle.Analyze<List<CatListItem>>(t.Result, out _);
                if (lst != null)
                {
                    lst.Remove(lst.First());
                    MTFilter.CatListSingle = lst;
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
            MbpInterface.Movie_country_listAsync(1).ContinueWith(t =>
            {
                var countries = IFHandle.Analyze<Country_list>(t.Result, out _);
                if (countries != null)
                {
                    // An "All" entry is put at index 0 and selected. The important list is then
                    // the first ten entries, counting that "All".
                    countries.country_list?.Insert(0, new Country_listItem { IsSelected = true, country = "All", icon = "" });
                    countries.country_list_important = countries.country_list?.GetRange(0, 10);
                    MTFilter.CountryListSingle = countries;
                }
            });
        }
        else
        {
            // Clears every selection and then reselects the first entry, which is "All" once the
            // insertion at load time has happened.
            foreach (var item in MTFilter.CountryListSingle.country_list!.Where(x => x.IsSelected))
            {
                item.IsSelected = false;
            }
            MTFilter.CountryListSingle.country_list!.First().IsSelected = true;
        }
    }

    /// <summary>
    /// Turns the filter into query arguments. With isAdd false it resets the paging and replaces
    /// the lists; with isAdd true it appends the next movie page.
    /// </summary>
    private void Movie_list(bool isAdd = false)
    {
        // No selection or an unknown name falls back to "all".
        var type = MTFilter.Type?.FirstOrDefault(x => x.IsSelected)?.Name switch
        {
            "All" => "all",
            "Movies" => "movie",
            "TV Shows" => "tv",
            _ => "all"
        };
        // "Default" maps to an empty string, which passes no ordering.
        var orderby = MTFilter.Orderby?.FirstOrDefault(x => x.IsSelected)?.Name switch
        {
            "Default" => "",
            "View" => "view desc",
            "Added" => "last_index_time desc",
            "Name" => "solr_name asc",
            "Released" => "solr_get_time desc",
            _ => ""
        };
        // Example: Start 2000 and End 2010 give "2000-2010", while the default range 1900 to the
        // current year gives an empty string. The ":0" format drops any fraction.
        var year = MTFilter.Year != null && (MTFilter.Year.Start != 1900 || MTFilter.Year.End != DateTime.Now.Year) ? $"{MTFilter.Year.Start:0}-{MTFilter.Year.End:0}" : string.Empty;
        // Only the first selected category is sent, as its id.
        var genre = MTFilter.CatListSingle?.Count(x => x.IsSelected) > 0 ? MTFilter.CatListSingle.First(x => x.IsSelected).id.ToString() : "";
        // Sends the selected country name unless the selection is "All" or nothing is selected.
        var country = MTFilter.CountryListSingle is { country_list: { } __ } && MTFilter.CountryListSingle.country_list.FirstOrDefault(x => x.IsSelected)?.country.Equals("All") == false
            ? MTFilter.CountryListSingle.country_list.First(x => x.IsSelected).country
            : "";
        var quality = MTFilter.Quality?.FirstOrDefault(x => x.IsSelected)?.Name switch
        {
            "BLU-RAY" => "blu-ray",
            "1080P" => "1080p",
            "4K" => "4k",
            "8K" => "8k",
            _ => string.Empty
        };
        // Movie ratings win whenever MovieRatings is non-null, even with nothing selected in it;
        // TV ratings are read only when MovieRatings is null.
        var rating = MTFilter.MovieRatings != null
            ? MTFilter.MovieRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
            {
                "G" => "G",
                "PG" => "PG",
                "PG-13" => "PG-13",
                "R" => "R",
                "NC-17" => "NC-17",
                _ => string.Empty
            }
            : MTFilter.TvRatings?.FirstOrDefault(x => x.IsSelected)?.Name switch
            {
                "TV-Y" => "TV-Y",
                "TV-Y7" => "TV-Y7",
                "TV-G" => "TV-G",
                "TV-PG" => "TV-PG",
                "TV-14" => "TV-14",
                "TV-MA" => "TV-MA",
                _ => string.Empty
            };

        if (!isAdd)
        {
            // Actors and playlists are searched only for an unfiltered query; an active filter
            // clears both lists, and only movies are searched.
            if (!FilterEdited)
            {
                LoadingActors = new LoadingMoreModel();
                TextSearch.Search5Async("actor", ++LoadingActors.IndexPage, 20).ContinueWith(x =>
                {
                    var lst = IFHandle.Analyze<ObservableCollection<ActorModel>>(x.Result, out _);
                    if (lst != null)
                    {
                        // An empty result replaces the previous list with an empty one.
                        LstActors = lst;
                    }
                });

                LoadingPlaylists = new LoadingMoreModel();
                TextSearch.Search5Async("playlists", ++LoadingPlaylists.IndexPage, 20).ContinueWith(x =>
                {
                    var lst = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(x.Result, out _);
                    if (lst != null)
                    {
                        LstPlaylists = lst;
                    }
                });
            }
            else
            {
                LstActors = null;
                LstPlaylists = null;
            }

            LoadingMovies = new LoadingMoreModel();
            var dic = new DialogParameters
            {
                { "task", TextSearch.Search5Async(type, ++LoadingMovies.IndexPage, 20, orderby, year, genre, country, quality, rating) }
            };
            _dialog.ShowDialog(PrismManager.LoadingView, dic, result =>
            {
                if (result.Result == ButtonResult.Yes)
                {
                    var lst = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(result.Parameters.GetValue<string>("request"), out _);
                    if (lst != null)
                    {
                        LstMovies = lst;
                    }

                    // The loading flag is cleared only on the Yes path.
                    LoadingMovies.IsLoading = false;
                }
            });
        }
        else
        {
            // A local copy is taken so the continuation updates the model it started with, even if
            // a reset replaces LoadingMovies meanwhile.
            var loading = LoadingMovies;
            loading.IsLoadingMore = true;
            TextSearch.Search5Async(type, ++loading.IndexPage, 20, orderby, year, genre, country, quality, rating).ContinueWith(x =>
            {
                var lst = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(x.Result, out var code);
                if (lst != null)
                {
                    // The continuation runs off the UI thread, so the bound collection is changed
                    // through the dispatcher. A page is dropped if a reset has swapped the model.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (loading == LoadingMovies)
                            LstMovies.AddRange(lst);
                    });
                    // A short page ends paging. For example, asking for 20 and getting 13 sets
                    // IsLastPage, which stops further scroll loads.
                    if (lst.Count < 20)
                    {
                        loading.IsLastPage = true;
                    }

                }
                else
                {
                    // Undoes the increment so the next scroll retries the same page.
                    --loading.IndexPage;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var dic = new DialogParameters
                        {
                            { "Msg", code }
                        };
                        _dialog.ShowDialog(PrismManager.TooltipView, dic);
                    });
                }
                // Cleared on both the success and failure paths, so the scroll guard in
                // ItemsLoadMoreCommand allows another load.
                loading.IsLoadingMore = false;
            });
        }
    }

    #endregion
}
