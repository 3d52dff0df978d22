/*
 * Runs the view model behind an embedded Chromium browser view and talks to the rest of the app
 * only through MessageSentEvent messages keyed by PrismManager names. The view first hands over
 * its ChromiumWebBrowser in a message, and from then on the browser's AddressChanged and
 * LoadingStateChanged events drive the work. Address changes update the main window's sidebar
 * index and title and apply zoom and a language cookie. Each finished load inspects
 * App.GlobalVariable.Request to open player, download, login or detail screens or an external
 * site. Navigation into the view supplies the start address, which is passed back to the view by
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using HandyControl.Tools;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Context;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.FirstLevel.ViewModels
{
    /// <summary>
    /// Prism view model; implements INavigationAware so region navigation can pass in the address
    /// to load.
    /// </summary>
    internal class CefBrowserViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Handed to PlayerWindowFactory when a play request opens the player window.
        /// </summary>
        private readonly IContainerExtension _container;
        /// <summary>
        /// Attached to the new player window and used to reach the movielists and library regions.
        /// </summary>
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        /// <summary>
        /// Bound busy flag; set true when a load starts and false when a load ends or the address
        /// changes.
        /// </summary>
        private bool _isLoading;
        private bool _hasSkeletonScreen;

        public CefBrowserViewModel(IContainerExtension container, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialog)
        {
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Only messages whose key equals PrismManager.CefBrowserViewModel reach
            // OnMessageReceived, and it runs on the publishing thread. Passing false for
            // keepSubscriberReferenceAlive makes the aggregator hold this subscriber by weak
            // reference, so the subscription does not keep the view model alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.CefBrowserViewModel));

            // Relays view state to the view by message: the parameter "Loaded" becomes a "Loaded"
            // key and "RELOAD" becomes a "Reload" key; any other parameter, null included, is
            // ignored.
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                switch (p)
                {
                    case "Loaded":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.CefBrowserView,
                                new Dictionary<string, object>() { { "Loaded", null } }));
                        break;
                    case "RELOAD":
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                            new KeyDictionary(PrismManager.CefBrowserView,
                                new Dictionary<string, object>() { { "Reload", null } }));
                        break;
                }
            });
        }

        /// <summary>
        /// Whether the language cookie has been written; AddressChanged sets it after issuing a
        /// write and clears it when the write throws, and an IsCookieFinished message can also set
        /// it.
        /// </summary>
        private bool IsCookieFinished { get; set; }
        /// <summary>
        /// Set only by a "CefBrowser" message; the GoBack branch and both browser event handlers
        /// use it, so that message must come first.
        /// </summary>
        private ChromiumWebBrowser CefBrowser { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool HasSkeletonScreen
        {
            get => _hasSkeletonScreen;
            set => SetProperty(ref _hasSkeletonScreen, value);
        }

        public string Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        /// <summary>
        /// Initial address, replaced by OnNavigatedTo and by the login flow.
        /// </summary>
        private string _address = "https://www.dalrotia.example";
        public DelegateCommand<object> StateSwitchCommand { get; set; }

        /// <summary>
        /// Reads each message for one purpose, in priority order: a browser instance, then an
        /// IsCookieFinished bool, then a GoBack key, then a JournalGoBack key. Keys after the first
        /// match are ignored.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var parameters = message.Value;

            if (parameters != null!)
            {
                if (parameters.GetValueOrDefault("CefBrowser") is ChromiumWebBrowser cefBrowser)
                {
                    CefBrowser = cefBrowser;
                    // Removing before adding keeps a single handler on each event when the same
                    // browser instance is sent more than once.
                    CefBrowser.AddressChanged -= CefBrowser_AddressChanged;
                    CefBrowser.AddressChanged += CefBrowser_AddressChanged;
                    CefBrowser.LoadingStateChanged -= CefBrowser_LoadingStateChanged;
                    CefBrowser.LoadingStateChanged += CefBrowser_LoadingStateChanged;
                }
                else
                {
                    if (parameters.GetValueOrDefault("IsCookieFinished") is bool isCookieFinished)
                    {
                        // Only a real bool counts; a value of another type falls through to the
                        // key checks below.
                        IsCookieFinished = isCookieFinished;
                    }
                    else if (parameters.ContainsKey("GoBack"))
                    {
                        // Does nothing when there is no history to go back to.
                        if (CefBrowser.CanGoBack) CefBrowser.Back();
                    }
                    else if (parameters.ContainsKey("JournalGoBack"))
                    {
                        // Re-announces the sidebar selection and title for the page being shown,
                        // using the same address-to-index table as CefBrowser_AddressChanged; the
                        // two tables must stay in step.
                        if (Address != null)
                        {
                            var index = -1;
                            var title = string.Empty;

                            switch (Address)
                            {
                                // Each case is a guard on Address and the first that holds wins;
                                // the featured entry also matches any address containing the auth
                                // query prefix.
                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_Featured) ||
                                                Address.Contains("https://www.dalrotia.example/?auth="):
                                    index = 0;
                                    title = "Featured";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_Movies):
                                    index = 1;
                                    title = "Movies";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_TVShows):
                                    index = 2;
                                    title = "TV Shows";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_Movielist):
                                    index = 3;
                                    title = "Movielist";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_Search):
                                    index = 4;
                                    title = "Search";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_Favorites):
                                    index = 5;
                                    title = "Favorites";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_History):
                                    index = 6;
                                    title = "History";
                                    break;

                                case var _ when Address.Equals(App.GlobalVariable.ServerVariable.url_MyList):
                                    index = 7;
                                    title = "My List";
                                    break;
                            }

                            // When no case matches, index stays -1 and title stays empty, and both
                            // are still published.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow,
                                new Dictionary<string, object>() { { "LstLeftSidebarIndex", index } }));
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindowViewModel,
                                new Dictionary<string, object>() { { "Title", title } }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fires for each new browser address. It clears the busy flag, publishes the sidebar index
        /// and title for the address, then applies the zoom setting and, if not yet done, the
        /// language cookie. The last two steps swallow any exception, so a failure there never
        /// stops later address changes.
        /// </summary>
        private void CefBrowser_AddressChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IsLoading = false;

            if (e.NewValue is string newValue)
            {
                var index = -1;
                var title = string.Empty;

                // Same mapping as the JournalGoBack branch: an address equal to url_Search yields
                // index 4 and title "Search", while an unknown address yields -1 and an empty
                // title.
                switch (newValue)
                {
                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_Featured) ||
                                    newValue.Contains("https://www.dalrotia.example/?auth="):
                        index = 0;
                        title = "Featured";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_Movies):
                        index = 1;
                        title = "Movies";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_TVShows):
                        index = 2;
                        title = "TV Shows";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_Movielist):
                        index = 3;
                        title = "Movielist";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_Search):
                        index = 4;
                        title = "Search";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_Favorites):
                        index = 5;
                        title = "Favorites";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_History):
                        index = 6;
                        title = "History";
                        break;

                    case var _ when newValue.Equals(App.GlobalVariable.ServerVariable.url_MyList):
                        index = 7;
                        title = "My List";
                        break;
                }

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow,
                    new Dictionary<string, object>() { { "LstLeftSidebarIndex", index } }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindowViewModel,
                    new Dictionary<string, object>() { { "Title", title } }));
            }

            //设置网页缩放比例
            try
            {
                // Zoom is applied only when IsOld is set, and then again on every address change.
                if (App.GlobalVariable.SettingConstant.IsOld)
                {
                    // Maps a percent to a CEF zoom level: below 100 it becomes -100 divided by the
                    // percent, otherwise the percent divided by 100. So 50 gives -2, 100 gives 1
                    // and 200 gives 2.
                    CefBrowser.SetZoomLevel(App.GlobalVariable.SettingConstant.BrowserZoom < 100
                        ? -100 / App.GlobalVariable.SettingConstant.BrowserZoom
                        : App.GlobalVariable.SettingConstant.BrowserZoom / 100);
                }
            }
            catch { }

            //设置cookie
            try
            {
                // Written while the flag is false; once it is set, later address changes skip this
                // step.
                if (!IsCookieFinished)
                {
                    var cookieManager = CefBrowser.GetCookieManager();
                    // The value is the lower-cased Value of the country entry at CountryIndex, and
                    // DateTime.MaxValue makes the cookie persistent rather than a session cookie.
                    var cookie = new Cookie
                    {
                        Name = "lang",
                        Value = App.GlobalVariable.SettingConstant.Country[App.GlobalVariable.SettingConstant.CountryIndex].Value.ToLower(),
                        Expires = DateTime.MaxValue,
                    };
                    // The returned task is not awaited, so the flag below records that the write
                    // was issued, not that it finished.
                    cookieManager.SetCookieAsync("https://www.dalrotia.example/", cookie);
                    IsCookieFinished = true;
                }
            }
            catch
            {
                // A throw anywhere in the block, including an out-of-range CountryIndex, leaves
                // the flag false so the next address change tries again.
                IsCookieFinished = false;
            }
        }

        /// <summary>
        /// When a load ends, dispatches on App.GlobalVariable.Request; when a load starts, sets the
        /// busy and skeleton flags. Nothing in this method clears Request, so the same value is
        /// handled at every load end until other code changes it.
        /// </summary>
        private void CefBrowser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                IsLoading = false;

                switch (App.GlobalVariable.Request)
                {
                    // Requests carrying the custom scheme are app commands. The inner cases are
                    // tried in order, so a request containing both "type=play" and "type=download"
                    // is treated as play.
                    case var request when request != null && request.Contains("dalrotia://"):
                        switch (request)
                        {
                            //vedio player
                            case var _ when request.Contains("type=play"):

                                // A play request flagged nofile=1 only shows a tooltip and stops.
                                if (request.Contains("nofile=1"))
                                {
                                    Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView,
                                        new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = "Not available" } } }, null));
                                    return;
                                }

                                // Turns "a=1&b=2" into {a:1, b:2}. Each '&' piece is split on '=',
                                // its first part becomes the key and its last part the value, so a
                                // piece with no '=' maps to itself; a repeated key makes
                                // ToDictionary throw.
                                var dicPlay = request.Split('&').Select(x => x.Split('=')).ToDictionary(x => x.First(), x => x.Last());
                                var dialogPlayParameters = new DialogParameters { { "downloadurl", dicPlay } };

                                // Prism's ShowDialog is modal, so the callback runs when
                                // LoadingView closes; only a Yes result carrying DialogParameters
                                // opens the player.
                                Application.Current.Dispatcher.Invoke(() =>
                                    _dialog.ShowDialog(PrismManager.LoadingView, dialogPlayParameters, arg =>
                                    {
                                        if (arg.Result == ButtonResult.Yes)
                                        {
                                            if (arg.Parameters is DialogParameters parameters)
                                            {
                                                var mtdetail = parameters.GetValue<MTDetailModel>("MTDetail");
                                                var episode = parameters.GetValue<EpisodeItem>("Episode");
                                                var resourceLst = parameters.GetValue<QualityLstModel>("QualityLst");

                                                // Any existing player is told to close before a new
                                                // window is made. MediaPlay is published only after
                                                // the new window has the region manager and is in
                                                // the foreground.
                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                                                    new Dictionary<string, object>() { { "Close", null } }));

                                                // The region manager is attached to the window so
                                                // regions declared inside it register with the app's
                                                // manager.
                                                var playerWindow = PlayerWindowFactory.Create(_container);
                                                RegionManager.SetRegionManager(playerWindow, _regionManager);

                                                WindowHelper.SetWindowToForeground(playerWindow);

                                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                                                    new Dictionary<string, object>() { { "MediaPlay", null },
                                                        { "MTDetail", mtdetail }, { "Episode", episode }, { "QualityLst", resourceLst } }));
                                            }
                                        }
                                    }));
                                break;

                            //download
                            case var _ when request.Contains("type=download"):
                                // Parsed the same way as the play request.
                                var downloadParams = request.Split('&').Select(x => x.Split('=')).ToDictionary(x => x.First(), x => x.Last());

                                // The duplicate check runs only when both id and box_type are
                                // present; otherwise the download dialog opens without it.
                                // int.Parse throws FormatException on a non-numeric id, box_type,
                                // season or episode.
                                if (downloadParams.TryGetValue("id", out string? id) && downloadParams.TryGetValue("box_type", out string? boxType))
                                {
                                    var downloadList = App.Context.DownloadLstGet();

                                    // For box_type 1, an entry counts as already downloaded when
                                    // its id matches. For any other box_type, the season and
                                    // episode must also be present and one entry must match id,
                                    // season and episode together, so that other episodes of the
                                    // same show can still be queued.
                                    if (int.Parse(boxType) == 1)
                                    {
                                        if (downloadList.Any(x => x.MTDetail.id == int.Parse(id)))
                                        {
                                            Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView,
                                                new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = "Video is already in the download list." } } }, null));
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // For example, with a list entry of id 7, season 1,
                                        // episode 3, a request with box_type 2, id 7, season 1 and
                                        // episode 4 is not a duplicate and the dialog opens. If
                                        // season or episode is missing, no check is made and the
                                        // dialog still opens.
                                        if (downloadParams.TryGetValue("season", out string? strSeason) && downloadParams.TryGetValue("episode", out string? strEpisode)
                                            && downloadList.Any(x => x.MTDetail.id == int.Parse(id) && x.Episode?.season == int.Parse(strSeason) && x.Episode?.episode == int.Parse(strEpisode)))
                                        {
                                            Application.Current.Dispatcher.Invoke(() => _dialog.ShowDialog(PrismManager.TooltipView,
                                                new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = "Video is already in the download list." } } }, null));
                                            return;
                                        }
                                    }
                                }

                                // The dialog receives the parsed parameters under
                                // "BrowserDownload". On Yes, when a QualityItemModel is returned
                                // under "value", a new entry is built from the returned details.
                                Application.Current.Dispatcher.Invoke(() =>
                                    _dialog.ShowDialog(PrismManager.DetailDownloadView, new DialogParameters { { "BrowserDownload", downloadParams } },
                                        arg =>
                                        {
                                            if (arg.Result == ButtonResult.Yes)
                                            {
                                                if (arg.Parameters.GetValue<QualityItemModel>("value") is { } qualityItem)
                                                {
                                                    var downloadItem = new EntityDownloadItem()
                                                    {
                                                        MTDetail = arg.Parameters.GetValue<MTDetailModel>("MTDetail"),
                                                        Episode = arg.Parameters.GetValue<EpisodeItem>("Episode"),
                                                        QualityItem = qualityItem
                                                    };
                                                    // The entry is added to the context's list before
                                                    // its download starts.
                                                    App.Context.DownloadAdd(downloadItem);
                                                    downloadItem.DownloadStart();
                                                }
                                            }
                                        }));
                                break;

                            //login
                            case var _ when request.Contains("type=signin") || request.Contains("type=codesignin") || request.Contains("type=qrcodesignin"):
                                // The login dialog is modal, so UserInfo is stored before the
                                // authenticated navigation below runs. That helper gets the
                                // current Address and a callback that stores the target address
                                // and sends it to the view.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    _dialog.ShowDialog(PrismManager.LoginView, arg =>
                                    {
                                        if (arg.Result == ButtonResult.Yes)
                                        {
                                            App.GlobalVariable.UserInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                                        }
                                    });
                                    
                                    //根据需要授权的页面，刷新网页
                                    BrowserAuthHelper.NavigateAuthenticated(_dialog, Address, targetUrl =>
                                    {
                                        Address = targetUrl;
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserView,
                                            new Dictionary<string, object>() { { "Address", Address } }));
                                    });
                                });
                                break;

                            case var _ when request.Contains("imdb_url"):
                                // Strips the command prefix and decodes only %2F and %3A; any
                                // other escapes stay encoded.
                                var imdbUrl = request.Replace("dalrotia://imdb_url=", "").Replace("%2F", "/").Replace("%3A", ":");
                                // Only an absolute http or https address is handed to the shell,
                                // which opens it with the system's default handler.
                                if (IsWebUrl(imdbUrl))
                                {
                                    Process.Start(new ProcessStartInfo(imdbUrl) { UseShellExecute = true });
                                }
                                break;

                            case var _ when request.Contains("tomato_url"):
                                var tomatoUrl = request.Replace("dalrotia://tomato_url=", "").Replace("%2F", "/").Replace("%3A", ":");
                                if (IsWebUrl(tomatoUrl))
                                {
                                    Process.Start(new ProcessStartInfo(tomatoUrl) { UseShellExecute = true });
                                }
                                break;

                            case var _ when request.Contains("youbube"):
                                // Uses the third '='-separated part of the request as the video
                                // id; a request with fewer than two '=' makes the index throw.
                                Process.Start(new ProcessStartInfo("https://m.youtube.com/watch?v=" + request.Split('=')[2]) { UseShellExecute = true });
                                break;
                        }
                        break;

                    default:
                        // Ordinary web addresses are routed to native screens only when IsOld is
                        // false.
                        if (!App.GlobalVariable.SettingConstant.IsOld)
                        {
                            // Copied to a local so the dispatched lambda can trim it without
                            // reassigning the global.
                            var strRequestNative = App.GlobalVariable.Request;

                            if (strRequestNative != null)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // For detail pages the id is every digit in the URL run
                                    // together: "…/detail?id=42" gives "42", but digits elsewhere
                                    // in the URL would be kept too.
                                    if (strRequestNative.Contains("https://www.dalrotia.example/index/index/detail"))
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                            new KeyDictionary(PrismManager.MainWindowViewModel,
                                                new Dictionary<string, object>()
                                                {
                                                    { PrismManager.MainViewRegionName, PrismManager.MovieDetailView },
                                                    { "value", Regex.Replace(strRequestNative, "[^0-9]+", "") }
                                                }));
                                    }
                                    else if (strRequestNative.Contains("https://www.dalrotia.example/index/index/tvdetail"))
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                            new KeyDictionary(PrismManager.MainWindowViewModel,
                                                new Dictionary<string, object>()
                                                {
                                                    { PrismManager.MainViewRegionName, PrismManager.TVDetailView },
                                                    { "value", Regex.Replace(strRequestNative, "[^0-9]+", "") }
                                                }));
                                    }

                                    // This is a separate chain from the one above, so one address
                                    // can match a test in each. The query string is cut off first
                                    // so its digits do not enter the id.
                                    if (strRequestNative.Contains("https://www.dalrotia.example/movie/"))
                                    {
                                        strRequestNative = strRequestNative.Split('?')?.FirstOrDefault();
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                            new KeyDictionary(PrismManager.MainWindowViewModel,
                                                new Dictionary<string, object>()
                                                {
                                                    { PrismManager.MainViewRegionName, PrismManager.MovieDetailView },
                                                    { "value", Regex.Replace(strRequestNative, "[^0-9]+", "") }
                                                }));
                                    }
                                    else if (strRequestNative.Contains("https://www.dalrotia.example/tvshow/"))
                                    {
                                        strRequestNative = strRequestNative.Split('?')?.FirstOrDefault();
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                            new KeyDictionary(PrismManager.MainWindowViewModel,
                                                new Dictionary<string, object>()
                                                {
                                                    { PrismManager.MainViewRegionName, PrismManager.TVDetailView },
                                                    { "value", Regex.Replace(strRequestNative, "[^0-9]+", "") }
                                                }));
                                    }
                                    else if (strRequestNative.Equals(App.GlobalVariable.ServerVariable.url_MyList))
                                    {
                                        // If the movielists region already exists, its journal
                                        // goes back when it can. Otherwise the main window is
                                        // asked to show MovielistsView with "Mine".
                                        if (_regionManager.Regions.Any(region =>
                                                string.Equals(region.Name, PrismManager.MovielistsViewRegionName, StringComparison.Ordinal)))
                                        {
                                            var journal = _regionManager.Regions[PrismManager.MovielistsViewRegionName].NavigationService.Journal;
                                            if (journal.CanGoBack)
                                            {
                                                journal.GoBack();
                                            }
                                        }
                                        else
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                                new KeyDictionary(PrismManager.MainWindowViewModel,
                                                    new Dictionary<string, object>()
                                                    {
                                                        { PrismManager.MainViewRegionName, PrismManager.MovielistsView },
                                                        { "value", "Mine" }
                                                    }));
                                        }
                                    }
                                    else if (strRequestNative.Equals(App.GlobalVariable.ServerVariable.url_Watchinglist))
                                    {
                                        // Navigates the library region straight to the watching
                                        // view.
                                        _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryWatchingView);
                                    }
                                });
                            }
                        }
                        break;
                }
            }
            else
            {
                // Loading has started; the skeleton placeholder is shown only when IsOld is false.
                IsLoading = true;

                if (!App.GlobalVariable.SettingConstant.IsOld)
                {
                    HasSkeletonScreen = true;
                }
            }
        }

        private static bool IsWebUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance for every navigation to the view instead
        /// of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        /// <summary>
        /// Takes the "Address" navigation parameter as the new address and forwards it to the view
        /// under the "Address" key.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Address = navigationContext.Parameters.GetValue<string>("Address");
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserView,
                new Dictionary<string, object>() { { "Address", Address } }));
        }
    }
}
