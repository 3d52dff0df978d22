/*
 * Runs the main window: startup sign-in and first browser page, the window buttons, sidebar page
 * switching, account menu actions, and both voluntary and forced logout. The three
 * DelegateCommands built in the constructor are the view's entry points. It talks to the main
 * window and the browser view model only by publishing MessageSentEvent payloads keyed by
 * PrismManager names, and it listens to the same event filtered to its own key. Every region
 * navigation targets CefMainViewRegionName and stores the resulting journal in _journal, which the
 * Return action later walks back. On each sign-in and sign-out, User, App.GlobalVariable.UserInfo
 * and SessionStore are updated together, and two flags stop the logout paths from stacking login
 * dialogs.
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
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.ViewModels
{
    /// <summary>
    /// Holds the bindable state and commands for the main window; each property setter raises
    /// change notification through SetProperty.
    /// </summary>
    internal class MainCefWindowViewModel : BindableBase
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Replaced by the callback of every RequestNavigate in this class. It stays null until the
        /// first navigation completes, and Return then treats that case like being on the browser
        /// page.
        /// </summary>
        private IRegionNavigationJournal _journal;
        private MainWindowSwitch _windowSwitch;

        private string _title = "Featured";

        private UserInfoModel _user;

        private bool _isUpdate;

        /// <summary>
        /// Filled lazily by the TabSelection getter unless a list is assigned first.
        /// </summary>
        private List<TabSelectionItem> _tabSelection;

        /// <summary>
        /// True while a login dialog opened by either logout path is up. Both paths check it so a
        /// second one never opens while one is waiting.
        /// </summary>
        private bool _isLoginDialogShowing;

        /// <summary>
        /// Set when the forced-logout notice starts and cleared only in that path's login callback.
        /// It blocks repeat DeviceLoggedOut events and keeps the voluntary path from opening its
        /// own login dialog.
        /// </summary>
        private bool _isShowingForcedLogout;

        public MainWindowSwitch WindowSwitch
        {
            // Created on first read, so bindings and the window commands never get null even if
            // nothing was assigned.
            get { return _windowSwitch ?? (_windowSwitch = new MainWindowSwitch()); }
            set { SetProperty(ref _windowSwitch, value); }
        }
        public UserInfoModel User
        {
            get { return _user; }
            set { SetProperty(ref _user, value); }
        }
        public bool IsUpdate
        {
            get { return _isUpdate; }
            set { SetProperty(ref _isUpdate, value); }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Nine entries in two groups by Title. Their positions line up with the
        /// LstLeftSidebarIndex values published below: Downloads is the ninth entry, index 8.
        /// </summary>
        public List<TabSelectionItem> TabSelection { get => _tabSelection ?? (_tabSelection = new List<TabSelectionItem>()
            {
                new TabSelectionItem(){Title = "DalroTia",Header = "Featured" },
                 new TabSelectionItem(){Title = "DalroTia",Header = "Movies" },
                 new TabSelectionItem(){Title = "DalroTia",Header = "TV Shows"},
                 new TabSelectionItem(){Title = "DalroTia",Header = "Movielist"},
                 new TabSelectionItem(){Title = "DalroTia",Header = "Search" },

                 new TabSelectionItem(){Title = "My Library",Header = "Favorites"},
                 new TabSelectionItem(){Title = "My Library",Header = "History"},
                 new TabSelectionItem(){Title = "My Library",Header = "My List"},
                 new TabSelectionItem(){Title = "My Library",Header = "Downloads"},
            }); set => SetProperty(ref _tabSelection, value); }

        public MainCefWindowViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // The filter lets through only messages addressed to this view model. PublisherThread
            // runs OnMessageReceived on the publisher's thread, and false keeps only a weak
            // reference to this subscriber.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MainCefWindowViewModel));
            // DeviceLoggedOut is a static event, so this instance's handler is removed before it
            // is added. That keeps it attached at most once.
            IFHandle.DeviceLoggedOut -= OnDeviceLoggedOut;
            IFHandle.DeviceLoggedOut += OnDeviceLoggedOut;
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Interpolating the parameter turns null into an empty string, which matches no
                // case, so nothing happens.
                switch ($"{p}")
                {
                    case "Loaded":
                        #region 鐧诲綍
                        // Queues the startup sequence on the UI dispatcher instead of running it
                        // inside the command call. The lambda is async because of the awaits on
                        // the signed-in branch.
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // App.GlobalVariableLoad runs on a thread-pool task handed to the
                            // loading dialog. If that dialog closes with No, the process is
                            // killed. ShowDialog is modal, so everything below runs only after
                            // this dialog has closed.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", Task.Run(new Action(() =>
                                {
                                    App.GlobalVariableLoad();
                                })) } },
                                new Action<IDialogResult>((args) => { if (args.Result == ButtonResult.No) { System.Diagnostics.Process.GetCurrentProcess().Kill(); Environment.Exit(0); } }));

                            var persistedUser = SessionStore.TryLoadCachedUser();
                            if (persistedUser is not null)
                            {
                                // The cached user becomes the current user before any server call,
                                // so the rest of the flow can read User.uid_token and User.uid_v2.
                                App.GlobalVariable.UserInfo = User = persistedUser;

                                // Without a session key the user must sign in again. The browser
                                // navigation follows once the modal login dialog has closed, and the
                                // early return skips the version check below.
                                if (string.IsNullOrEmpty(SessionStore.SessionKey))
                                {
                                    _dialog.ShowDialog(PrismManager.LoginView, new Action<IDialogResult>(arg =>
                                    {
                                        if (arg.Result == ButtonResult.Yes)
                                        {
                                            UserInfoModel userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                                            App.GlobalVariable.UserInfo = User = userInfo;
                                            SessionStore.PersistUserInfo(userInfo);
                                        }
                                        else
                                        {
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "Close", null } }));
                                        }
                                    }));
                                    BrowserAuthHelper.NavigateAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url, url =>
                                    {
                                        _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.CefBrowserView, arg =>
                                        {
                                            _journal = arg.Context.NavigationService.Journal;
                                        }, new NavigationParameters() { { "Address", url } });
                                    });
                                    return;
                                }
                                else
                                {
                                    // With a session key, the token refresh runs, the browser
                                    // opens, and then the device and user-info calls run in that
                                    // order.
                                    TokenRefresher.RefreshIfNeeded();
                                    BrowserAuthHelper.NavigateAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url, url =>
                                    {
                                        _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.CefBrowserView, arg =>
                                        {
                                            _journal = arg.Context.NavigationService.Journal;
                                        }, new NavigationParameters() { { "Address", url } });
                                    });
                                    await MbpInterface.DeviceAsync();
                                    string strResult = await MbpInterface.UserinfoAsync();
                                    // If the reply parses, the fresh record keeps the cached
                                    // uid_token and uid_v2 and replaces the current user. It is
                                    // then persisted.
                                    UserInfoModel? userInfo = IFHandle.Analyze<UserInfoModel>(strResult, out _, "");
                                    if (userInfo != null)
                                    {
                                        userInfo.uid_token = User.uid_token;
                                        userInfo.uid_v2 = User.uid_v2;
                                        App.GlobalVariable.UserInfo = User = userInfo;
                                        SessionStore.PersistUserInfo(userInfo);
                                    }
                                    else if (!IFHandle.IsDeviceLoggedOut)
                                    {
                                        // This branch runs when parsing failed and the device was
                                        // not flagged as logged out. The raw reply is then read as
                                        // a code/message pair, and only code 0 brings up the login
                                        // dialog. A cancelled dialog here leaves the cached user
                                        // in place.
                                        var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(strResult);
                                        if (codeMsg?.code == 0)
                                        {
                                            _dialog.ShowDialog(PrismManager.LoginView, new Action<IDialogResult>(arg =>
                                            {
                                                if (arg.Result == ButtonResult.Yes)
                                                {
                                                    UserInfoModel loginInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                                                    App.GlobalVariable.UserInfo = User = loginInfo;
                                                    SessionStore.PersistUserInfo(loginInfo);
                                                }
                                            }));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With no cached user, a login result of Yes sets the current
                                // user, and any other result asks the main window to close.
                                // Navigation starts once the modal dialog returns.
                                _dialog.ShowDialog(PrismManager.LoginView, new Action<IDialogResult>(arg =>
                                {
                                    if (arg.Result == ButtonResult.Yes)
                                    {
                                        UserInfoModel userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                                        App.GlobalVariable.UserInfo = User = userInfo;
                                    }
                                    else
                                    {
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "Close", null } }));
                                    }
                                }));

                                BrowserAuthHelper.NavigateAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url, url =>
                                {
                                    _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.CefBrowserView, arg =>
                                    {
                                        _journal = arg.Context.NavigationService.Journal;
                                    }, new NavigationParameters() { { "Address", url } });
                                });
                            }

                            if (new Version(App.GlobalVariable.ServerVariable.update_min_version) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version || new Version(App.GlobalVariable.ServerVariable.update_new_version) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
                                _dialog.ShowDialog(PrismManager.UpdateView);
                        });
                        #endregion
                        break;
                    case "Mini":
                        WindowSwitch.WindowState = WindowState.Minimized;
                        break;
                    case "Max":
                        // Toggles between Normal and Maximized. Any other state, such as
                        // Minimized, goes to Normal.
                        WindowSwitch.WindowState = WindowSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                        break;
                    case "Close":
                        // Both branches hide the window first. With only one window open, the main
                        // window is asked to close; otherwise it is sent NotifyIcon.
                        if (Application.Current.Windows.Count == 1)
                        {
                            WindowSwitch.Visibility = Visibility.Collapsed;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "Close", null } }));
                        }
                        else
                        {
                            WindowSwitch.Visibility = Visibility.Collapsed;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "NotifyIcon", null } }));
                        }
                        break;
                    case "Return":
                        #region 杩斿洖
                        // Goes back in the region journal when the current entry is any view other
                        // than the browser, then tells the browser view model JournalGoBack. With
                        // a null journal, the comparison yields null rather than false, so control
                        // falls to the browser's own GoBack.
                        if (_journal?.CurrentEntry.Uri.ToString().Equals(PrismManager.CefBrowserView) == false)
                        {
                            _journal.GoBack();
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserViewModel, new Dictionary<string, object>() { { "JournalGoBack", null } }));
                        }
                        else
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserViewModel, new Dictionary<string, object>() { { "GoBack", null } }));
                        }
                        #endregion
                        break;
                }


            });

            PageSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Downloads is a local view, not a web page. It sets the title, highlights sidebar
                // index 8 and navigates the region straight to DownloadsView.
                if ($"{p}".Equals("Downloads"))
                {
                    Title = "Downloads";
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "LstLeftSidebarIndex", 8 } }));
                    _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.DownloadsView, arg =>
                    {
                        _journal = arg.Context.NavigationService.Journal;
                    });
                    return;
                }
                // Maps a tab header to its server URL. Any header not listed falls back to the
                // Featured URL, so the browser always gets an address.
                string url = $"{p}" switch
                {
                    "Featured" => App.GlobalVariable.ServerVariable.url_Featured,
                    "Movies" => App.GlobalVariable.ServerVariable.url_Movies,
                    "TV Shows" => App.GlobalVariable.ServerVariable.url_TVShows,
                    "Movielist" => App.GlobalVariable.ServerVariable.url_Movielist,
                    "Search" => App.GlobalVariable.ServerVariable.url_Search,
                    "Favorites" => App.GlobalVariable.ServerVariable.url_Favorites,
                    "History" => App.GlobalVariable.ServerVariable.url_History,
                    "My List" => App.GlobalVariable.ServerVariable.url_MyList,
                    _ => App.GlobalVariable.ServerVariable.url_Featured
                };
                _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.CefBrowserView, arg =>
                {
                    _journal = arg.Context.NavigationService.Journal;
                },new NavigationParameters() { { "Address", url } });
            });

            PageBrowserCommand = new DelegateCommand<object>((p) =>
            {
                // Menu clicks arrive as mouse event args, and the clicked element's DataContext,
                // rendered as "0" to "9", picks the action. Any other value, or a parameter of
                // another type other than "Exit", does nothing.
                if (p is MouseButtonEventArgs args)
                {
                    if (args.OriginalSource is FrameworkElement element)
                    {
                        // Marking the event handled stops it from routing further up the visual
                        // tree after the menu action runs.
                        args.Handled = true;
                        switch ($"{element.DataContext}")
                        {
                            case "0":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
                                break;
                            case "1":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_family);
                                break;
                            case "2":
                                // Cases 2 and 7 open the URL in the system's default handler
                                // through the shell, without going through BrowserAuthHelper.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.GlobalVariable.ServerVariable.url_download_app) { UseShellExecute = true });
                                break;
                            case "3":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_tv_login);
                                break;
                            case "4":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, "https://www.media-portal.example/index/order/index");
                                break;
                            case "5":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_InviteCode);
                                break;
                            case "6":
                                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_device);
                                break;
                            case "7":
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.GlobalVariable.ServerVariable.url_FAQ) { UseShellExecute = true });
                                break;
                            case "8":
                                _dialog.ShowDialog(PrismManager.AboutView, new Action<IDialogResult>(arg =>
                                {
                                }));
                                break;
                            case "9":
                                // Settings is a local view. Index -1 matches no TabSelection
                                // entry, and PopUserInfo is published after the navigation
                                // request.
                                Title = "Setting";
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "LstLeftSidebarIndex", -1 } }));
                                _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.SettingsView, arg =>
                                {
                                    _journal = arg.Context.NavigationService.Journal;
                                });
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "PopUserInfo", null } }));
                                break;
                            default:
                                break;
                        }

                    }
                }
                else if ($"{p}".Equals("Exit"))
                {
                    // Logout runs only after the confirmation dialog returns Yes.
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters($"value=you want to log out"), new Action<IDialogResult>(args =>
                    {
                        if (args.Result != ButtonResult.Yes)
                            return;

                        // Both values are captured here because CompleteVoluntaryLogoutAsync
                        // clears User before calling the server. A missing user or device id gives
                        // 0.
                        int deviceId = User?.device_id ?? 0;
                        string openUdid = App.GlobalVariable.Device.open_udid;

                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher == null)
                            return;

                        // The logout is queued on the dispatcher rather than run inside the dialog
                        // callback. Its task is discarded, and its own catch keeps a failed server
                        // call from stopping the cleanup.
                        dispatcher.BeginInvoke(() =>
                        {
                            _ = CompleteVoluntaryLogoutAsync(deviceId, openUdid);
                        });
                    }));
                }
            });

        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        public DelegateCommand<object> PageSwitchCommand { get; set; }
        public DelegateCommand<object> PageBrowserCommand { get; set; }

        /// <summary>
        /// Title messages take priority: when a Title string is present, it is applied and the
        /// method returns, so a PageSwitch key in the same message is ignored. A null dictionary
        /// does nothing.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic?.GetValueOrDefault("Title") is string title)
            {
                Title = title;
                return;
            }
            // Only the Downloads page switch is handled here, with the same steps as the Downloads
            // branch of PageSwitchCommand.
            if (dic?.GetValueOrDefault("PageSwitch") is string pageSwitch && pageSwitch.Equals("Downloads"))
            {
                Title = "Downloads";
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object>() { { "LstLeftSidebarIndex", 8 } }));
                _regionManager.RequestNavigate(PrismManager.CefMainViewRegionName, PrismManager.DownloadsView, arg =>
                {
                    _journal = arg.Context.NavigationService.Journal;
                });
            }
        }

        /// <summary>
        /// Signs out locally, tells the server, wipes the stored session and cached interface
        /// entries, then offers the login dialog again. Cancelling that dialog closes the main
        /// window.
        /// </summary>
        private async Task CompleteVoluntaryLogoutAsync(int deviceId, string openUdid)
        {
            // The user is cleared before the first await, so bindings and any DeviceLoggedOut
            // handling see no user while the server call is pending.
            App.GlobalVariable.UserInfo = null;
            User = null;

            try
            {
                // A positive device id removes that device; otherwise a plain logout for the
                // open_udid is sent. Any exception is swallowed, so the cleanup below always runs.
                if (deviceId > 0)
                    await MbpInterface.Device_deleteAsync(openUdid, deviceId);
                else
                    await MbpInterface.Login_outAsync(openUdid);
            }
            catch { /* session is wiped either way */ }

            // Resetting the logged-out flag and removing the cached Userinfo and login entries
            // come after the server call, so a later sign-in starts from empty state.
            SessionStore.Clear();
            IFHandle.ResetDeviceLoggedOutState();
            App.Context.InterfaceRemove("Userinfo");
            App.Context.InterfaceRemove("Login_google");
            App.Context.InterfaceRemove("Login_captcha_v2");
            App.Context.InterfaceRemove("Login_qrcode_v2");

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                new KeyDictionary(PrismManager.MainCefWindow,
                    new Dictionary<string, object> { { "PopUserInfo", null } }));

            // When a login dialog is already up or the forced-logout path is active, the local
            // cleanup stands and no second dialog opens.
            if (_isLoginDialogShowing || _isShowingForcedLogout)
                return;

            _isLoginDialogShowing = true;
            _dialog.ShowDialog(PrismManager.LoginView, new Action<IDialogResult>(arg =>
            {
                // The flag is cleared before the result is handled, so a later logout can show the
                // dialog again.
                _isLoginDialogShowing = false;

                // A successful login is persisted and clears any device-logged-out state raised
                // meanwhile.
                if (arg.Result == ButtonResult.Yes)
                {
                    UserInfoModel userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                    App.GlobalVariable.UserInfo = User = userInfo;
                    SessionStore.PersistUserInfo(userInfo);
                    IFHandle.ResetDeviceLoggedOutState();
                    return;
                }

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                    new KeyDictionary(PrismManager.MainCefWindow,
                        new Dictionary<string, object> { { "Close", null } }));
            }));
        }

        /// <summary>
        /// Reacts to IFHandle.DeviceLoggedOut, which may be raised off the UI thread, by
        /// marshalling to the dispatcher. When there is no current Application, nothing happens.
        /// </summary>
        private void OnDeviceLoggedOut()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            dispatcher.BeginInvoke(() =>
            {
                // Skipped if a login dialog or forced notice is already up, or if no user is
                // signed in, so repeated events produce one notice.
                if (_isLoginDialogShowing || _isShowingForcedLogout || App.GlobalVariable.UserInfo == null)
                    return;

                _isShowingForcedLogout = true;
                // Defaults to No, so closing the notice without a Yes result exits the
                // application.
                ButtonResult notesResult = ButtonResult.No;
                // ShowDialog is modal, so notesResult holds the user's choice by the time the next
                // lines run.
                _dialog.ShowDialog(
                    PrismManager.NotesView,
                    new DialogParameters
                    {
                        { "title", "Notes" },
                        { "message", "This device has been logged out. Please sign in again." }
                    },
                    arg => notesResult = arg.Result);

                // The session is wiped whatever the notice result, before deciding between exit
                // and sign-in.
                ClearForcedLogoutSession();

                if (notesResult != ButtonResult.Yes)
                {
                    Environment.Exit(0);
                    return;
                }

                // Both flags stay set while the login dialog is open and are cleared together in
                // its callback. Yes restores and persists the user; any other result exits.
                _isLoginDialogShowing = true;
                _dialog.ShowDialog(PrismManager.LoginView, arg =>
                {
                    _isLoginDialogShowing = false;
                    _isShowingForcedLogout = false;

                    if (arg.Result == ButtonResult.Yes)
                    {
                        UserInfoModel userInfo = arg.Parameters.GetValue<UserInfoModel>("value");
                        App.GlobalVariable.UserInfo = User = userInfo;
                        SessionStore.PersistUserInfo(userInfo);
                        IFHandle.ResetDeviceLoggedOutState();
                        return;
                    }

                    Environment.Exit(0);
                });
            });
        }

        /// <summary>
        /// The local half of logout: stored session, current user, logged-out flag and the same
        /// four cached interface entries that the voluntary path removes. It makes no server call
        /// and publishes nothing.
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
    }
}
