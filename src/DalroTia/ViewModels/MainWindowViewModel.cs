/*
 * Acts as the view model behind the main shell window. It wires UI events to commands that
 * navigate the main region, drive search, edit the movie/TV filter and open external pages, and it
 * drives the start-up, login and logout flow. Navigation requests, filter changes and window
 * actions travel as MessageSentEvent messages through the Prism event aggregator. Messages keyed
 * to MainWindow go to the window's view; messages keyed to this view model come back into
 * OnMessageReceived. The field _journal is captured from navigation callbacks and backs both
 * GoBack and the check that skips navigating to the current page. Two flags keep voluntary logout,
 * forced logout and their login dialogs from stacking.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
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
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace DalroTia.ViewModels
{
    /// <summary>
    /// Holds session state (User) and UI state (filter panel, search results, window switches) for
    /// the shell. Every command is built in the constructor, so the command properties are ready
    /// before the view binds to them.
    /// </summary>
    internal class MainWindowViewModel : BindableBase
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Set by the callback of every RequestNavigate on the main region. It stays null until the
        /// first navigation completes, so code reading it uses ?. and treats null as having no
        /// current page.
        /// </summary>
        private IRegionNavigationJournal _journal;
        private MainWindowSwitch _windowSwitch;

        private UserInfoModel _user;
        public UserInfoModel User
        {
            get => _user;
            set => SetProperty(ref _user, value);
        }

        private SearchResultModel _searchResult;
        public SearchResultModel SearchResult
        {
            // Created lazily, so bindings never see null; after the setter assigns null, the next
            // get creates a fresh empty model.
            get => _searchResult ??= new SearchResultModel();
            set => SetProperty(ref _searchResult, value);
        }

        private bool isLoaded;
        public bool IsLoaded
        {
            get => isLoaded;
            set => SetProperty(ref isLoaded, value);
        }

        private bool _isUpdate;
        public bool IsUpdate
        {
            get => _isUpdate;
            set => SetProperty(ref _isUpdate, value);
        }


        private bool _filterOpen;
        public bool FilterOpen
        {
            get => _filterOpen;
            set => SetProperty(ref _filterOpen, value);
        }

        /// <summary>
        /// Incremented on every open or close request for the filter panel; a deferred open only
        /// applies if the token is unchanged when it runs, so a later close cancels an earlier
        /// pending open.
        /// </summary>
        private int _filterOpenToken;
        
        private MTFilterModel _mTFilter;
        public MTFilterModel MTFilter
        {
            // Lazily created like SearchResult, so filter commands can read MTFilter's lists
            // without a null check on MTFilter itself.
            get => _mTFilter ??= new MTFilterModel();
            set => SetProperty(ref _mTFilter, value);
        }

        /// <summary>
        /// True while a login dialog opened by either logout path is up. Together with
        /// _isShowingForcedLogout it stops a second logout from opening another dialog on top.
        /// </summary>
        private bool _isLoginDialogShowing;
        private bool _isShowingForcedLogout;

        /// <summary>
        /// Stores the injected Prism services, subscribes to messages and the device-logout event,
        /// then builds every command as a lambda over this instance's state.
        /// </summary>
        public MainWindowViewModel(IContainerExtension container,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialog)
        {
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;


            // The filter delivers only messages keyed to this view model. PublisherThread runs the
            // handler on whichever thread published. The false argument holds the subscriber by
            // weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread,
                false, msg => msg.Key.Equals(PrismManager.MainWindowViewModel));
            // Removing the handler before adding it means this instance's handler is attached to
            // the static event at most once.
            IFHandle.DeviceLoggedOut -= OnDeviceLoggedOut;
            IFHandle.DeviceLoggedOut += OnDeviceLoggedOut;

            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                // Interpolating the parameter turns null into an empty string, which matches no
                // case, so a null parameter does nothing.
                switch ($"{p}")
                {
                    case "Loaded":
                        // Runs the whole start-up sequence on the UI dispatcher. Awaits inside it
                        // return to the UI thread, so User, IsLoaded and dialogs are touched from
                        // that thread.
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // Shows the featured view with a "Loading" parameter while globals
                            // load; OnLoadingNavigated captures the journal from this navigation.
                            _regionManager.RequestNavigate(PrismManager.MainViewRegionName, PrismManager.FeaturedView,
                                OnLoadingNavigated, new NavigationParameters { { "value", "Loading" } });
                            // Loads the global variables on the thread pool so the UI stays
                            // responsive. Everything below reads App.GlobalVariable and so must
                            // wait for it.
                            await Task.Run(() => App.GlobalVariableLoad());
                            IsLoaded = true;


                            var userinfo = SessionStore.TryLoadCachedUser();
                            if (userinfo != null)
                            {
                                App.GlobalVariable.UserInfo = User = userinfo;
                                // A cached user without a session key cannot call the server, so
                                // the login dialog is shown instead. The return also skips the
                                // version checks further down.
                                if (string.IsNullOrEmpty(SessionStore.SessionKey))
                                {
                                    ShowLoginDialog();
                                    return;
                                }

                                // Refreshes the token before the two server calls below so they
                                // run with current credentials.
                                TokenRefresher.RefreshIfNeeded();
                                _regionManager.RequestNavigate(PrismManager.MainViewRegionName,
                                    PrismManager.FeaturedView, OnFeaturedNavigated);
                                var deviceResult = await MbpInterface.DeviceAsync();
                                var result = await MbpInterface.UserinfoAsync();
                                // Analyze yields null when the response cannot be turned into a
                                // user. In that case the cached User stays as loaded.
                                var ret = IFHandle.Analyze<UserInfoModel>(result, out var msg);
                                if (ret != null)
                                {
                                    ret.uid_token = User.uid_token; // carry forward uid from last successful login
                                    ret.uid_v2 = User.uid_v2;
                                    App.GlobalVariable.UserInfo = User = ret;
                                    SessionStore.PersistUserInfo(ret);
                                }
                                else if (!IFHandle.IsDeviceLoggedOut)
                                {
                                    var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(result);
                                    // Only a response that parses with code 0 but gave no user
                                    // leads to the login dialog. An unparsable response, or any
                                    // other code, leaves the cached user in place.
                                    if (codeMsg?.code == 0)
                                        ShowLoginDialog();
                                }
                            }
                            else
                            {
                                ShowLoginDialog();
                            }

                            if (new Version(App.GlobalVariable.ServerVariable.update_min_version) >
                                Assembly.GetExecutingAssembly().GetName().Version ||
                                new Version(App.GlobalVariable.ServerVariable.update_new_version) >
                                Assembly.GetExecutingAssembly().GetName().Version)
                            {
                                _dialog.ShowDialog(PrismManager.UpdateView);
                            }

                            // Independent of the dialog above; IsUpdate only raises a flag for the
                            // view when a newer release exists.
                            if (new Version(App.GlobalVariable.ServerVariable.update_release_version) >
                                Assembly.GetExecutingAssembly().GetName().Version)
                                IsUpdate = true;
                        });
                        break;
                    case "Mini":
                        WindowSwitch.WindowState = WindowState.Minimized;
                        break;
                    case "Max":
                        // Toggles between Normal and Maximized; from any state other than Normal,
                        // including Minimized, it returns to Normal.
                        WindowSwitch.WindowState = WindowSwitch.WindowState == WindowState.Normal
                            ? WindowState.Maximized
                            : WindowState.Normal;
                        break;
                    case "Close":
                        // Both branches hide the window first. With only this window open the view
                        // is asked to close; with other windows still open it is asked to go to
                        // the notify icon instead.
                        if (Application.Current.Windows.Count == 1)
                        {
                            WindowSwitch.Visibility = Visibility.Collapsed;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "Close", null }}));
                        }
                        else
                        {
                            WindowSwitch.Visibility = Visibility.Collapsed;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "NotifyIcon", null }}));
                        }

                        break;
                }
            });
            // Resolves a page name from one of three inputs: a plain string, the first added item
            // of a selection change, or Enter pressed on one of two named radio buttons. It then
            // asks OnMessageReceived to navigate there through the aggregator.
            PageSwitchCommand = new DelegateCommand<object>(p =>
            {
                var page = string.Empty;
                switch (p)
                {
                    case string s:
                        page = s;
                        break;
                    // Only the first added item is used, and only when it is a string; other item
                    // types leave page empty and nothing happens.
                    case SelectionChangedEventArgs { AddedItems.Count: > 0 } e1:
                        if (e1.AddedItems[0] is string r) page = r;
                        break;
                    case KeyEventArgs e1:
                        // Only Enter on the RBtnMyLibrary or RBtnDownloads radio buttons maps to a
                        // page; other keys or buttons leave page empty.
                        if (e1.Key is Key.Enter && e1.Source is RadioButton rb1)
                            switch (rb1.Name)
                            {
                                case "RBtnMyLibrary":
                                    page = "My Library";
                                    break;
                                case "RBtnDownloads":
                                    page = "Downloads";
                                    break;
                            }

                        break;
                }

                if (!string.IsNullOrWhiteSpace(page))
                {
                    // Any name not listed falls back to the featured view, so a non-blank page
                    // always yields a target.
                    var uri = page switch
                    {
                        "Featured" => PrismManager.FeaturedView,
                        "Movies" => PrismManager.MoviesView,
                        "TV Shows" => PrismManager.TVShowsView,
                        "MovieLists" => PrismManager.MovielistsView,
                        "My Library" => PrismManager.MyLibraryView,
                        "Downloads" => PrismManager.DownloadsView,
                        _ => PrismManager.FeaturedView
                    };
                    // Skips navigation when the target equals the journal's current entry. With
                    // _journal still null the interpolation gives an empty string, which never
                    // matches, so the first request always goes through.
                    if (uri.Equals($"{_journal?.CurrentEntry.Uri}")) return;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                    new Dictionary<string, object>
                    {
                        { PrismManager.MainViewRegionName, uri }

                    }));
                }

            });

            // Handles clicks in the user menu, where the clicked element's DataContext, read as a
            // string index "0" to "12", picks the action. The string "Exit" starts a confirmed
            // logout.
            PageBrowserCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs { OriginalSource: FrameworkElement ui } e)
                {
                    // Marks the click handled so the mouse event does not route further up the
                    // tree.
                    e.Handled = true;
                    switch ($"{ui.DataContext}")
                    {
                        case "0":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
                            break;
                        case "1":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_family);
                            break;
                        case "2":
                            // Asks the view to close the user-info popup before navigating to the
                            // history page; cases 10 to 12 do the same before their own action.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "PopUserInfo", null }}));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                                new Dictionary<string, object>{{ PrismManager.MainViewRegionName, PrismManager.HistoryView }}));
                            break;
                        case "3":
                            // UseShellExecute lets the operating system open the address with its
                            // default handler, which Process.Start does not do by default on .NET
                            // Core.
                            Process.Start(new ProcessStartInfo(App.GlobalVariable.ServerVariable.url_download_app)
                            { UseShellExecute = true });
                            break;
                        case "4":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_tv_login);
                            break;
                        case "5":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, "https://www.orders.example/index/order/index");
                            break;
                        case "6":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_InviteCode);
                            break;
                        case "7":
                            BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_device);
                            break;
                        case "8":
                            Process.Start(new ProcessStartInfo(App.GlobalVariable.ServerVariable.url_FAQ)
                            { UseShellExecute = true });
                            break;
                        case "9":
                            _dialog.ShowDialog(PrismManager.AboutView);
                            break;
                        case "10":
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "PopUserInfo", null }}));
                            // Passes "history" as the export source; the empty callback ignores
                            // the dialog result.
                            _dialog.ShowDialog(PrismManager.LibraryExportView, new DialogParameters() { { "source", "history" } }, _ => { });
                            break;
                        case "11":
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "PopUserInfo", null }}));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                                new Dictionary<string, object>{{ PrismManager.MainViewRegionName, PrismManager.SettingsView }}));
                            break;
                        case "12":
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "PopUserInfo", null }}));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                                new Dictionary<string, object>{{ PrismManager.MainViewRegionName, PrismManager.NewsCenterView }}));
                            break;
                    }
                }
                else if ($"{p}".Equals("Exit"))
                {
                    _dialog.ShowDialog(PrismManager.AskAboutView,
                       new DialogParameters{ { "value", "you want to log out" } }, args =>
                    {
                        if (args.Result != ButtonResult.Yes) return;
                        // Device id and udid are read before logout starts, because
                        // CompleteVoluntaryLogoutAsync clears User first. A missing user gives
                        // device id 0, which selects the plain logout call.
                        var deviceId = User?.device_id ?? 0;
                        var udid = App.GlobalVariable.Device.open_udid;
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher is null) return;
                        // Queues the logout on the dispatcher so it runs after the confirmation
                        // dialog's callback has returned; the returned task is discarded.
                        dispatcher.BeginInvoke(new Action(() => { _ = CompleteVoluntaryLogoutAsync(deviceId, udid); }));
                    });
                }
            });

            // Handles the search box: opening it, closing it, clearing it, submitting with Enter,
            // and fetching completions as the text changes. Results land in SearchResult for the
            // view to bind.
            SearchOperationCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Checked"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "TxtSearch", null }, { "IsFocus", true }}));
                    // Requests the first page of up to 10 history records and up to 10 trending
                    // movie searches. Each continuation replaces its list only when the response
                    // is non-empty, so an empty or failed reply keeps the previous list.
                    MbpInterface.My_search_recordAsync(1, 10, "get", 0).ContinueWith(t =>
                    {
                        var ret = IFHandle.Analyze<ObservableCollection<SearchModel>>(t.Result, out var msg);
                        if (ret is not null && ret.Any()) SearchResult.History = ret;
                    });
                         MbpInterface.Search_hotAsync("movie", 1, 10).ContinueWith(t =>
                    {
                        var ret = IFHandle.Analyze<List<string>>(t.Result, out var msg);
                        if (ret is not null && ret.Any()) SearchResult.Trends = ret;
                    });
                   
                }
                else if (p.Equals("Unchecked"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "TbtnSearch", null }}));
                else if (p.Equals("Clear"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "TxtSearch", null }, { "Text", string.Empty }}));
                else if (p is KeyEventArgs e)
                {
                    // Navigation to the search view needs Enter plus a text box with non-blank
                    // text; the keyword goes along as the "value" parameter.
                    if (e.Key is Key.Enter)
                        if (e.OriginalSource is System.Windows.Controls.TextBox { Text: { } keyword } && !string.IsNullOrWhiteSpace(keyword))
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                                new Dictionary<string, object>
                                {
                                    { PrismManager.MainViewRegionName, PrismManager.SearchView },
                                    { "value", keyword }
                                }));
                }
                else if (p is TextChangedEventArgs { OriginalSource: System.Windows.Controls.TextBox textbox } e2)
                {
                    var strSearch = textbox.Text;
                    if (strSearch is not null)
                        if (!string.IsNullOrWhiteSpace(strSearch))
                        {
                            // Requests up to 10 movie completions for the current text. The
                            // continuation runs off the UI thread once the request finishes.
                            MbpInterface.Autocomplate2Async(strSearch , 1,  10, "movie").ContinueWith(t =>
                            {
                                var lst = IFHandle.Analyze<List<string>>(t.Result, out var msg);
                                if (lst is null) return;
                                if (lst.Any()) Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // Applied only if the box still holds the text the request was
                                    // made for, so a slow reply for "ab" that arrives after the
                                    // user typed "abc" is dropped.
                                    if (textbox.Text.Equals(strSearch)) SearchResult.Complate = lst;
                                });
                                else SearchResult.Complate = null;
                            });
                        }
                        else
                        {
                            // Blank text clears completions without calling the server.
                            SearchResult.Complate = null;
                        }
                }
            });

            // A history entry (SearchModel) and a plain string such as a trend or completion take
            // the same path. The text box is filled with the keyword first, then the search view
            // is opened with it as "value".
            SearchSelectCommand = new DelegateCommand<object>(p =>
            {
                if (p is SearchModel sm)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "TxtSearch", null }, { "Text", sm.keyword }}));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                        new Dictionary<string, object>
                        {
                            { PrismManager.MainViewRegionName, PrismManager.SearchView },
                            { "value", sm.keyword }
                        }));
                }
                else if (p is string s)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "TxtSearch", null }, { "Text", s }}));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel,
                        new Dictionary<string, object>
                        {
                            { PrismManager.MainViewRegionName, PrismManager.SearchView },
                            { "value", s }
                        }));
                }


            });

            SearchHistoryDeleteCommand = new DelegateCommand<object>(p =>
            {
                // A single entry is removed locally and then deleted on the server by its id. Any
                // other parameter clears the whole local history and sends the delete with id 0.
                // Both requests are started without awaiting their results.
                if (p is SearchModel sm)
                {
                    SearchResult.History?.Remove(sm);
                    MbpInterface.My_search_recordAsync(0, 0, "del", sm.id);
                }
                else
                {
                    SearchResult.History = null;
                    MbpInterface.My_search_recordAsync(0, 0, "del", 0);
                }
            });

            var Start = System.Windows.Forms.Control.MousePosition;
            // On a mouse-down with the left button pressed, asks the view to start a window drag;
            // other buttons and mouse events are ignored.
            CoverMouseEventCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs e)
                {
                    if (e.RoutedEvent == Mouse.MouseDownEvent)
                    {
                        Start = System.Windows.Forms.Control.MousePosition;
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "DragMove", null }}));
                        }
                    }
                }
            });


            FilterCompletedCommand = new DelegateCommand<object>(p =>
            {
                // Relays filter completion to the view model of whichever page is current: the key
                // is the journal's current Uri with "Model" appended, so a current entry X gets
                // the message under key XModel.
                var journal = _regionManager.Regions[PrismManager.MainViewRegionName].NavigationService.Journal;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary($"{journal.CurrentEntry.Uri}Model",
                    new Dictionary<string, object>{{ "FilterCompleted", p }}));
            });


            // Maintains the country multi-select around its "All" entry, and acts only when the
            // country list exists and the parameter is a country item. Each branch waits 100 ms
            // before acting on a newly selected item.
            CountrySelectedCommand = new DelegateCommand<object>(async p =>
            {
                if (MTFilter.CountryList is not null)
                    if (p is Country_listItem country)
                    {
                        if (country.country.Equals("All"))
                        {
                            // When "All" reports selected, it is set selected again after the
                            // delay. When it reports unselected, every other selected country is
                            // cleared.
                            if (country.IsSelected)
                            {
                                await Task.Delay(100);
                                country.IsSelected = true;
                            }
                            else
                            {
                                var lst = MTFilter.CountryList.country_list?.Where(x => x.IsSelected && !x.country.Equals("All"));
                                if (lst is not null)
                                    foreach (var item in lst)
                                        item.IsSelected = false;
                            }
                        }
                        else
                        {
                            // When a specific country reports selected and, after the delay, no
                            // non-"All" country is selected, "All" is selected. When a country
                            // reports unselected while "All" is selected, "All" is cleared. For
                            // example, unticking US with "All" on turns "All" off.
                            if (country.IsSelected)
                            {
                                await Task.Delay(100);
                                //未选中任何
                                if (!(MTFilter.CountryList.country_list?.Any(x => x.IsSelected && !x.country.Equals("All")) ?? false))
                                {
                                    var first = MTFilter.CountryList.country_list?.FirstOrDefault(x => x.country.Equals("All"));
                                    if (first is not null) first.IsSelected = true;
                                }
                            }
                            else
                            {
                                var first = MTFilter.CountryList.country_list?.FirstOrDefault(x => x.country.Equals("All"));
                                if (first is not null && first.IsSelected) first.IsSelected = false;
                            }
                        }
                    }
            });


            // Makes the category list behave as single-select: every selected item other than the
            // clicked one, compared by reference, is deselected. The clicked item keeps whatever
            // state it already has.
            CatSingleSelectedCommand = new DelegateCommand<object>(p =>
            {
                if (MTFilter.CatListSingle is not null)
                    if (p is CatListItem item)
                    {
                        foreach (var cat in MTFilter.CatListSingle)
                            if (cat.IsSelected && cat != item)
                                cat.IsSelected = false;
                    }
            });

            /// <summary>
            ///     Movies/TV Shows切换
            /// </summary>
            TypeChangedCommand = new DelegateCommand<object>(p =>
            {
                // Acts only when exactly one item was added and it is a filter item. "Movies"
                // installs five movie ratings and four qualities. "TV Shows" installs six TV
                // ratings. "All" clears all three lists. Fresh lists are created each time, so
                // earlier selections are dropped. Any other name leaves the filter unchanged.
                if (p is SelectionChangedEventArgs { AddedItems.Count: 1 } ea)
                    if (ea.AddedItems[0] is MTFilterItemModel item && MTFilter is not null)
                        switch (item.Name)
                        {
                            case "All":
                                MTFilter.MovieRatings = null;
                                MTFilter.Quality = null;
                                MTFilter.TvRatings = null;
                                break;
                            case "Movies":
                                MTFilter.MovieRatings = new List<MTFilterItemModel>
                                {
                                    new() { Name = "G" },
                                    new() { Name = "PG" },
                                    new() { Name = "PG-13" },
                                    new() { Name = "R" },
                                    new() { Name = "NC-17" }
                                };
                                MTFilter.Quality = new List<MTFilterItemModel>
                                {
                                    new() { Name = "BLU-RAY" },
                                    new() { Name = "1080P" },
                                    new() { Name = "4K" },
                                    new() { Name = "8K" }
                                };
                                MTFilter.TvRatings = null;
                                break;
                            case "TV Shows":
                                MTFilter.MovieRatings = null;
                                MTFilter.Quality = null;
                                MTFilter.TvRatings = new List<MTFilterItemModel>
                                {
                                    new() { Name = "TV-Y" },
                                    new() { Name = "TV-Y7" },
                                    new() { Name = "TV-G" },
                                    new() { Name = "TV-PG" },
                                    new() { Name = "TV-14" },
                                    new() { Name = "TV-MA" }
                                };
                                break;
                        }
            });
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        public DelegateCommand<object> PageSwitchCommand { get; set; }
        public DelegateCommand<object> PageBrowserCommand { get; set; }
        public DelegateCommand<object> SearchOperationCommand { get; set; }
        public DelegateCommand<object> SearchSelectCommand { get; set; }
        public DelegateCommand<object> SearchHistoryDeleteCommand { get; set; }

        public DelegateCommand<object> CoverMouseEventCommand { get; set; }

        public DelegateCommand<object> FilterCompletedCommand { get; set; }
        /// <summary>
        ///     Country Multiple选择
        /// </summary>
        public DelegateCommand<object> CountrySelectedCommand { get; set; }
        /// <summary>
        ///     Category Single选择
        /// </summary>
        public DelegateCommand<object> CatSingleSelectedCommand { get; set; }

        /// <summary>
        ///     Movies/TV Shows切换
        /// </summary>
        public DelegateCommand<object> TypeChangedCommand { get; set; }
        /// <summary>
        /// 触发器
        /// </summary>
        public MainWindowSwitch WindowSwitch
        {
            // Lazily created so the view's triggers can bind to it without a null check.
            get => _windowSwitch ??= new MainWindowSwitch();
            set => SetProperty(ref _windowSwitch, value);
        }

        /// <summary>
        /// Handles messages addressed to this view model. The keys are checked in a fixed order: a
        /// main-region navigation key wins over FilterOpen, which wins over HasGlassCover, and only
        /// the first match is acted on.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic is not null)
            {
                if (dic.ContainsKey(PrismManager.MainViewRegionName))
                {
                    if ($"{dic[PrismManager.MainViewRegionName]}".Equals("GoBack"))
                    {
                        // "GoBack" steps back in the captured journal and does nothing before the
                        // first navigation has set it.
                        _journal?.GoBack();
                    }
                    else
                    {
                        if (dic[PrismManager.MainViewRegionName] is string nav)
                        {
                            var param = new NavigationParameters();
                            // Every entry of the message, including the region-name key itself, is
                            // copied into the navigation parameters; the target page reads extras
                            // such as "value" from there.
                            foreach (var item in dic) param.Add(item.Key, item.Value);
                            _regionManager.RequestNavigate(PrismManager.MainViewRegionName, nav, arg =>
                            {
                                _journal = arg.Context.NavigationService.Journal;
                            }, param);
                        }
                    }

                    // Reports the journal's current Uri back to the window after any region
                    // message, including a non-string value that caused no navigation.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ PrismManager.MainViewRegionName, $"{_journal?.CurrentEntry.Uri}" }}));
                }
                else if (dic.GetValueOrDefault("FilterOpen") is bool b)
                {
                    // A filter model carried in the same message replaces MTFilter before the
                    // panel opens or closes.
                    if (dic.GetValueOrDefault("Filter") is MTFilterModel filter) MTFilter = filter;
                    if (b)
                    {
                        // The open is deferred to Loaded priority and applied only if no newer
                        // request arrived. For example, open (token 1, queued) followed by close
                        // (token 2) leaves the queued callback seeing 1 != 2, so the panel stays
                        // closed.
                        var token = ++_filterOpenToken;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (token == _filterOpenToken) FilterOpen = true;
                        }), DispatcherPriority.Loaded);
                    }
                    else
                    {
                        // Bumping the token cancels any pending open. Closing also collapses the
                        // expanded country lists, so the panel reopens compact.
                        _filterOpenToken++;
                        FilterOpen = false;
                        if (MTFilter.CountryList is not null) { MTFilter.CountryList.IsMore = false; }
                        if (MTFilter.CountryListSingle is not null) { MTFilter.CountryListSingle.IsMore = false;}
                    }
                        
                }
                else if (dic.GetValueOrDefault("HasGlassCover") is bool hasGlassCover)
                {
                    // A request to remove the glass cover is ignored while any DialogWindow is
                    // open, so the cover stays behind open dialogs.
                    if (!hasGlassCover && Application.Current.Windows.OfType<DialogWindow>().Any()) return;
                    WindowSwitch.HasGlassCover = hasGlassCover;
                }
            }
        }

        /// <summary>
        /// Clears the user at once, then tells the server. A positive device id deletes that device
        /// record; otherwise a plain logout is sent. Any exception from either call is swallowed,
        /// so local cleanup always runs.
        /// </summary>
        private async Task CompleteVoluntaryLogoutAsync(int deviceId, string openUdid)
        {
            App.GlobalVariable.UserInfo = null;
            User = null;
            try
            {
                if (deviceId > 0)
                    await MbpInterface.Device_deleteAsync(openUdid, deviceId);
                else
                    await MbpInterface.Login_outAsync(openUdid);
            }
            catch { }

            SessionStore.Clear();
            IFHandle.ResetDeviceLoggedOutState();
            // Drops the cached responses for the user-info and login interfaces so a later login
            // does not reuse them.
            App.Context.InterfaceRemove("Userinfo");
            App.Context.InterfaceRemove("Login_google");
            App.Context.InterfaceRemove("Login_captcha_v2");
            App.Context.InterfaceRemove("Login_qrcode_v2");
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "PopUserInfo", null }}));

            // If either logout flow already owns a login dialog, this one does not open another.
            if (_isLoginDialogShowing || _isShowingForcedLogout)
                return;

            _isLoginDialogShowing = true;
            // A successful login stores the returned user and resets the device-logout state.
            // Cancelling asks the window to close.
            _dialog.ShowDialog(PrismManager.LoginView, arg =>
            {
                _isLoginDialogShowing = false;
                if (arg.Result == ButtonResult.Yes)
                {
                    var ret = arg.Parameters.GetValue<UserInfoModel>("value");
                    App.GlobalVariable.UserInfo = User = ret;
                    SessionStore.PersistUserInfo(ret);
                    IFHandle.ResetDeviceLoggedOutState();
                }
                else
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "Close", null }}));
                }
            });
        }

        /// <summary>
        /// Raised by IFHandle, possibly off the UI thread, so the work is marshalled to the
        /// dispatcher. It is skipped when a login dialog or a forced-logout flow is already
        /// showing, or when no user is signed in.
        /// </summary>
        private void OnDeviceLoggedOut()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                return;

            dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isLoginDialogShowing || _isShowingForcedLogout || App.GlobalVariable.UserInfo is null)
                    return;

                _isShowingForcedLogout = true;
                var notesResult = ButtonResult.No;
                // Relies on ShowDialog being modal, so the callback has already stored the result
                // by the time notesResult is read below.
                _dialog.ShowDialog(PrismManager.NotesView,
                    new DialogParameters
                    {
                        { "title", "Notes" },
                        { "message", "This device has been logged out. Please sign in again." }
                    },
                    arg => notesResult = arg.Result);

                // The session is cleared whichever button was pressed; any answer other than Yes
                // then ends the process.
                ClearForcedLogoutSession();
                if (notesResult != ButtonResult.Yes)
                {
                    Environment.Exit(0);
                    return;
                }

                _isLoginDialogShowing = true;
                // Both flags are reset only when this login dialog closes. A successful login
                // restores the session; cancelling ends the process.
                _dialog.ShowDialog(PrismManager.LoginView, arg =>
                {
                    _isLoginDialogShowing = false;
                    _isShowingForcedLogout = false;
                    if (arg.Result == ButtonResult.Yes)
                    {
                        var ret = arg.Parameters.GetValue<UserInfoModel>("value");
                        App.GlobalVariable.UserInfo = User = ret;
                        SessionStore.PersistUserInfo(ret);
                        IFHandle.ResetDeviceLoggedOutState();
                    }
                    else
                    {
                        Environment.Exit(0);
                    }
                });
            }));
        }

        /// <summary>
        /// Local-only cleanup for the forced-logout path: no server call and no popup message,
        /// unlike CompleteVoluntaryLogoutAsync.
        /// </summary>
        private void ClearForcedLogoutSession()
        {
            SessionStore.Clear();
            App.GlobalVariable.UserInfo = null;
            User = null;
            IFHandle.ResetDeviceLoggedOutState();
            App.Context.InterfaceRemove("Userinfo");
            App.Context.InterfaceRemove("Login_google");
            App.Context.InterfaceRemove("Login_captcha_v2");
            App.Context.InterfaceRemove("Login_qrcode_v2");
        }

        private void OnLoadingNavigated(NavigationResult arg)
        {
            _journal = arg.Context.NavigationService.Journal;
        }

        /// <summary>
        /// Used at start-up when no usable session exists. Unlike the logout paths it does not set
        /// the guard flags. Cancelling closes the window. After the modal dialog closes, the main
        /// region is navigated to the featured view and the journal is captured.
        /// </summary>
        private void ShowLoginDialog()
        {
            _dialog.ShowDialog(PrismManager.LoginView, arg =>
            {
                if (arg.Result == ButtonResult.Yes)
                {
                    var ret = arg.Parameters.GetValue<UserInfoModel>("value");
                    App.GlobalVariable.UserInfo = User = ret;
                    SessionStore.PersistUserInfo(ret);
                    IFHandle.ResetDeviceLoggedOutState();
                }
                else
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object>{{ "Close", null }}));
                }
            });
            _regionManager.RequestNavigate(PrismManager.MainViewRegionName, PrismManager.FeaturedView, arg =>
            {
                _journal = arg.Context.NavigationService.Journal;
            });
        }

        private void OnFeaturedNavigated(NavigationResult arg)
        {
            _journal = arg.Context.NavigationService.Journal;
        }
    }
}
