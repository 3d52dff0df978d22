/*
 * Drives a movie-picking dialog whose list comes from search, favourites or play history, chosen
 * by the title passed in when it opens. The Title, the selected tab index, StrSearch and the
 * Loading paging state together decide which request LstMoviesLoad sends and which page it asks
 * for. Other commands send focus and text messages to the view through the event aggregator, and
 * fill history, trending and autocomplete lists in SearchResult. Every list request goes through
 * the loading dialog. Its callback either replaces or appends to LstMovies and marks the last
 * page.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace DalroTia.Resources.UserControls.Dialog.ViewModels;
internal class MovielistsSearchViewModel : BindableBase, IDialogAware
{
    readonly IEventAggregator _eventAggregator;
    readonly IDialogService _dialog;
    public MovielistsSearchViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // Close aborts. Otherwise the selected movies are returned as a List<MTDetailModel> under
        // "value". If nothing is selected, or there is no list yet, the result is Abort.
        CompleteCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("Close")) { RequestClose?.Invoke(new DialogResult(ButtonResult.Abort)); return; }
            if (LstMovies?.Any(x => x.IsSelected) == true)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
                {
                    { "value", LstMovies.Cast<MTDetailModel>().Where(detail => detail.IsSelected).ToList() }
                }));
                return;
            }
            RequestClose?.Invoke(new DialogResult(ButtonResult.Abort));
        });

        SearchOperationCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("Checked"))
            {
                // Focuses the search box through the view message, then asks for search history
                // (page 1, size 10) and hot terms (page 1, size 10). A reply that is empty or
                // cannot be parsed leaves the previous lists in place.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovielistsSearchView, new() { { "TxtSearch", null }, { "IsFocus", true } }));
                MbpInterface.My_search_recordAsync(1, 10, "get")!.ContinueWith(t =>
                {
                    var lst = IFHandle.Analyze<ObservableCollection<SearchModel>>(t.Result, out var _);
                    if (lst?.Any() == true) { SearchResult.History = lst; }
                });
                MbpInterface.Search_hotAsync("movie", 1, 10)!.ContinueWith(t =>
                {
                    var lst = IFHandle.Analyze<List<string>>(t.Result, out var _);
                    if (lst?.Any() == true) { SearchResult.Trends = lst; }
                });
            }
            else if (p.Equals("Unchecked"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovielistsSearchView, new() { { "TbtnSearch", null } }));
            }
            else if (p.Equals("Clear"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovielistsSearchView, new() { { "TxtSearch", null }, { "Text", string.Empty } }));
            }
            else if (p is KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    if (e.OriginalSource is TextBox textbox && !string.IsNullOrWhiteSpace(textbox.Text))
                    {
                        StrSearch = textbox.Text;
                        // A fresh Loading restarts paging at the first page. If another tab is
                        // selected, only the index is set to 0, and TabControlChangedCommand
                        // resets Loading and loads when the tab change reaches it.
                        if (SelectedIndex == 0) { Loading = new(); LstMoviesLoad(); }
                        else { SelectedIndex = 0; }
                    }
                }
            }
            else if (p is TextChangedEventArgs ex)
            {
                if (ex.OriginalSource is TextBox textbox && textbox.Text is string strSearch)
                {
                    if (!string.IsNullOrWhiteSpace(strSearch))
                    {
                        // Inside the callback, the suggestions are shown only if the box still
                        // holds the text they were requested for. This stops a slow reply for "ab"
                        // from replacing suggestions for "abc".
                        MbpInterface.Autocomplate2Async(strSearch, 1, 10, "movie")!.ContinueWith(t =>
                        {
                            var lst = IFHandle.Analyze<List<string>>(t.Result, out var _);
                            if (lst != null)
                            {
                                if (lst.Any())
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (textbox.Text.Equals(strSearch)) { SearchResult.Complate = lst; }
                                    });
                                }
                                else { SearchResult.Complate = null; }
                            }
                        });
                    }
                    else { SearchResult.Complate = null; }
                }
            }
        });
        // A clicked history entry (SearchModel) or a trending or suggested term (string) is
        // written into the search box and searched, in the same way as pressing Enter.
        SearchSelectCommand = new DelegateCommand<object>(p =>
        {
            if (p is SearchModel searchModel)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovielistsSearchView, new() { { "TxtSearch", null }, { "Text", searchModel.keyword } }));
                StrSearch = searchModel.keyword;
                if (SelectedIndex == 0) { Loading = new(); LstMoviesLoad(); }
                else { SelectedIndex = 0; }
            }
            else if (p is string str)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MovielistsSearchView, new() { { "TxtSearch", null }, { "Text", str } }));
                StrSearch = str;
                if (SelectedIndex == 0) { Loading = new(); LstMoviesLoad(); }
                else { SelectedIndex = 0; }
            }
        });
        SearchHistoryDeleteCommand = new DelegateCommand<object>(p =>
        {
            // A single entry is removed locally and deleted by its id. Any other parameter clears
            // the whole local history and sends the delete with id 0.
            if (p is SearchModel searchModel)
            {
                SearchResult.History?.Remove(searchModel);
                MbpInterface.My_search_recordAsync(0, 0, "del", searchModel.id);
            }
            else
            {
                SearchResult.History = null;
                MbpInterface.My_search_recordAsync(0, 0, "del", 0);
            }
        });

        LstScrollChangedCommand = new DelegateCommand<object>(p =>
        {
            // Loads the next page when the list is scrolled to the bottom or does not fill its
            // space.
            if (UIHelper.IsScrollToBottomOrHasSpace(p)) { LstMoviesLoad(); }
        });
        TabControlChangedCommand = new DelegateCommand<object>(async p =>
        {
            if (p is SelectionChangedEventArgs e && e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem)
            {
                // Waits 200 ms after a tab becomes selected, then restarts paging and loads for
                // the new tab.
                await Task.Delay(200);
                Loading = new();
                LstMoviesLoad();
            }
        });
    }

    public DelegateCommand<object> CompleteCommand { get; set; }
    public DelegateCommand<object> SearchOperationCommand { get; set; }
    public DelegateCommand<object> SearchSelectCommand { get; set; }
    public DelegateCommand<object> SearchHistoryDeleteCommand { get; set; }
    public DelegateCommand<object> LstScrollChangedCommand { get; set; }
    public DelegateCommand<object> TabControlChangedCommand { get; set; }

    #region mvvm
    private string _title; public string Title { get => _title; set => SetProperty(ref _title, value); }
    public event Action<IDialogResult> RequestClose;
    public SearchResultModel SearchResult { get => _searchResult ??= new(); set => SetProperty(ref _searchResult, value); } SearchResultModel _searchResult;
    public LoadingMoreModel Loading { get => _loading ??= new(); set => SetProperty(ref _loading, value); } LoadingMoreModel _loading;
    public ObservableCollection<MTDetailModel> LstMovies { get => _lstMovies; set => SetProperty(ref _lstMovies, value); } ObservableCollection<MTDetailModel> _lstMovies;
    /// <summary>
    /// Starts at -1, so a Search-titled dialog sends no request until a tab selects index 0, 1 or
    /// 2.
    /// </summary>
    public int SelectedIndex { get => _selectedIndex; set => SetProperty(ref _selectedIndex, value); } int _selectedIndex = -1;
    /// <summary>
    /// A plain field with no change notification. It keeps the last submitted search text, which
    /// LstMoviesLoad sends.
    /// </summary>
    public string StrSearch = string.Empty;
    #endregion

    #region func
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }
    public void OnDialogOpened(IDialogParameters parameters)
    {
        // The string under "value" becomes the Title, which picks the data source: "Search",
        // "Favourites" or "History". Any other title loads nothing.
        if (parameters.TryGetValue("value", out string str))
        {
            this.Title = str;
            LstMoviesLoad();
        }
    }

    /// <summary>
    /// Builds the request for the current title and tab, runs it through the loading dialog, and
    /// merges the parsed movies into LstMovies.
    /// </summary>
    private void LstMoviesLoad()
    {
        // Once a short page has set IsLastPage, further scroll or load calls do nothing until
        // Loading is replaced.
        if (Loading.IsLastPage) { return; }
        Task<string> reults = null;

        if (Title.Equals("Search"))
        {
            // Pre-increment, as in the History branch: from a new model this requests page 1, and
            // the next call asks for the following page.
            if (SelectedIndex == 0) { reults = MbpInterface.Search5Async(StrSearch, "all", ++Loading.IndexPage, 20); }
            else if (SelectedIndex == 1) { reults = MbpInterface.Search5Async(StrSearch, "movie", ++Loading.IndexPage, 20); }
            else if (SelectedIndex == 2) { reults = MbpInterface.Search5Async(StrSearch, "tv", ++Loading.IndexPage, 20); }
        }
        else if (Title.Equals("Favourites"))
        {
            // Favourites leaves IndexPage untouched. It stays 0, so each reply replaces the list
            // rather than being appended.
            reults = MbpInterface.Movie_collect_listAsync();
        }
        else if (Title.Equals("History"))
        {
            // History pre-increments too, so it requests IndexPage+1.
            reults = MbpInterface.Movie_play_recordAsync("get", ++Loading.IndexPage, 20);
        }
        // No branch matched, for example a Search title while SelectedIndex is -1, so no request
        // is sent.
        if (reults is null) { return; }
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", reults } }, args =>
        {
            if (args.Result == ButtonResult.Yes)
            {
                var lst = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(args.Parameters.GetValue<string>("request"), out var msg);
                if (lst != null)
                {
                    // Page 1 replaces the list and later pages are appended. For example,
                    // IndexPage 3 appends its 20 items to the 40 already shown.
                    if (Loading.IndexPage > 1) { LstMovies.AddRange(lst); }
                    else { LstMovies = lst; }
                    // A page shorter than 20 is taken as the end. For example, 13 items on page 2
                    // stop further loading.
                    if (lst.Count < 20) { Loading.IsLastPage = true; return; }
                }
                else
                {
                    // Undoes the pre-increment so the same page is requested again next time, then
                    // shows the parser's message.
                    Loading.IndexPage--;
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                }
            }
        });
    }
    #endregion
}
