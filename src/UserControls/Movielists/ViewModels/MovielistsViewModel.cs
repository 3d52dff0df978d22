/*
 * Coordinates the movie-list section by choosing which sub-view fills the inner movielists region
 * and tracking whether the "mine" tab is active. Tab clicks arrive through PageSwitchCommand, and
 * navigation into the section is routed by its "value" parameter. In some cases a message is
 * published to the view naming the tab button to select. All navigation goes through
 * RequestNavigateInMovielistsRegion, which retries on the UI dispatcher while the region is not
 * yet registered. Sort editing first requires a logged-in user.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using static DalroTia.Resources.Extensions.PrismManager;

namespace DalroTia.Resources.UserControls.Movielists.ViewModels;

internal class MovielistsViewModel : BindableBase, INavigationAware
{

    #region 变量
    private readonly IEventAggregator _eventAggregator;
    private readonly IRegionManager _regionManager;
    private readonly IDialogService _dialog;

    private bool _isMineTab ;
    public bool IsMineTab
    {
        get => _isMineTab;
        set => SetProperty(ref _isMineTab, value);
    }
    #endregion
    public MovielistsViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _regionManager = regionManager;
        _dialog = dialog;
        PageSwitchCommand = new DelegateCommand<object>(p =>
        {
            if (p is string str)
            {
                // Unknown strings do nothing, and "SORT_EDIT" leaves IsMineTab unchanged.
                switch (str)
                {
                    case "POPULAR":
                        IsMineTab = false;
                        RequestNavigateInMovielistsRegion(MovielistsPopularView);
                        break;
                    case "MINE":
                        IsMineTab = true;
                        RequestNavigateInMovielistsRegion(MovielistsMineView);
                        break;
                    case "MY COLLECTIONS":
                        IsMineTab = false;
                        RequestNavigateInMovielistsRegion(MovielistsCollectionsView);
                        break;
                    case "EDIT":
                        IsMineTab = false;
                        RequestNavigateInMovielistsRegion(MovielistsEditView);
                        break;
                    case "SORT_EDIT":
                        OpenSortEdit();
                        break;
                }
            }
        });
    }

    public DelegateCommand<object> PageSwitchCommand { get; set; }

    #region INavigationAware

    bool INavigationAware.IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    void INavigationAware.OnNavigatedFrom(NavigationContext navigationContext)
    {

    }

    void INavigationAware.OnNavigatedTo(NavigationContext navigationContext)
    {
        // The parameter picks the target: a playlist detail model opens the edit view, "Mine" or
        // "Other" open those views, and anything else falls to the default branch.
        var par=navigationContext.Parameters.GetValue<object>("value");
        if (par is Models.PlaylistDetailModel model)
        {
            IsMineTab= false;
            RequestNavigateInMovielistsRegion(MovielistsEditView, navigationContext.Parameters);
            // The payload is only a key naming the tab button, with a null value.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(MovielistsView, new Dictionary<string, object> { { "RBtnEdit", null } }));
            return;
        }
        
        if (par is string value)
        {
            if (value.Equals("Mine"))
            {
                IsMineTab = true;
                RequestNavigateInMovielistsRegion(MovielistsMineView, navigationContext.Parameters);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(MovielistsView, new Dictionary<string, object> { { "RBtnMINE", null } }));
            }
            else if (value.Equals("Other"))
            {
                IsMineTab = false;
                // Unlike "Mine", this case publishes no tab message.
                RequestNavigateInMovielistsRegion(MovielistsOtherView, navigationContext.Parameters);
            }
        }
        else
        {
            // Popular opens by default only when the region exists and holds no views, so
            // returning to the section keeps the current sub-view.
            if (HasMovielistsRegion()&& _regionManager.Regions[MovielistsViewRegionName].Views.Count()==0)
            {
                IsMineTab = false;
                RequestNavigateInMovielistsRegion(MovielistsPopularView);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(MovielistsView, new Dictionary<string, object> { { "RBtnPOPULAR", null } }));
                return;
            }
            // The region is not registered yet, so navigation is deferred by the retry logic, and
            // no tab message is sent.
            if (!HasMovielistsRegion())
            {
                IsMineTab= false;
                RequestNavigateInMovielistsRegion(MovielistsPopularView);
            }

        }
        
    }
    #endregion

    /// <summary>
    /// 打开收藏夹编辑界面
    /// </summary>
    void OpenSortEdit()
    {
        // A user counts as logged out when UserInfo is null or its uid_v2 is blank.
        if (App.GlobalVariable.UserInfo == null || string.IsNullOrWhiteSpace(App.GlobalVariable.UserInfo.uid_v2))
        {
            _dialog.ShowDialog(LoginView, arg =>
            {
                // Only a Yes result stores the returned user and opens the sort edit view; any
                // other result opens nothing.
                if (arg.Result == ButtonResult.Yes)
                {
                    var model = arg.Parameters.GetValue<Models.UserInfoModel>("value");
                    App.GlobalVariable.UserInfo = model;

                    RequestNavigateInMovielistsRegion(MovielistsSortEditView);

                }
            });
            return;
        }
        RequestNavigateInMovielistsRegion(MovielistsSortEditView);

    }

    /// <summary>
    /// MovielistsViewRegion 是否已存在
    /// </summary>
    /// <returns></returns>
    private bool HasMovielistsRegion()
    {
        // The comparison is ordinal, so the region name must match exactly, including case.
        return _regionManager.Regions.Any(region => string.Equals(region.Name, MovielistsViewRegionName, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// 导航到MovielistsViewRegionName导航容器，如果导航容器未找到则延迟尝试（防止无法导航）
    /// </summary>
    /// <param name="viewName"></param>
    /// <param name="parameters"></param>
    /// <param name="retryCount"></param>
    private void RequestNavigateInMovielistsRegion(string viewName, NavigationParameters? parameters = null, int retryCount = 3)
    {
        // On the UI thread the check runs directly. Otherwise Invoke blocks the caller until the
        // same logic has run on the dispatcher.
        if (Application.Current.Dispatcher.CheckAccess())
        {
            if (!HasMovielistsRegion())
            {
                if (retryCount > 0)
                {
                    // Retries are queued at Loaded priority, after pending layout. With the
                    // default of 3 the count goes 3, 2, 1, 0, giving four attempts in total. After
                    // that the navigation is dropped without notice.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                    {
                        RequestNavigateInMovielistsRegion(viewName, parameters, retryCount - 1);
                    }));
                }
                return;
            }

            if (parameters == null)
                _regionManager.RequestNavigate(MovielistsViewRegionName, viewName);
            else
                _regionManager.RequestNavigate(MovielistsViewRegionName, viewName, parameters);
        }
        else
        {
            // This repeats the branch above, so the region is always read and navigated on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!HasMovielistsRegion())
                {
                    if (retryCount > 0)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                        {
                            RequestNavigateInMovielistsRegion(viewName, parameters, retryCount - 1);
                        }));
                    }
                    return;
                }

                if (parameters == null)
                    _regionManager.RequestNavigate(MovielistsViewRegionName, viewName);
                else
                    _regionManager.RequestNavigate(MovielistsViewRegionName, viewName, parameters);
            });

        }
    }

}
