/*
 * Backs the popular movie-list page. On first navigation it fills LstMovielist with ten skeleton
 * categories of five empty items each as placeholders. It then requests the "all" playlists, page
 * 1, and replaces the list with the parsed result, or with null when parsing yields nothing.
 * NavigateDetailCommand expects a call with null first, which records the pointer, and then a call
 * with the item, which opens details only if the pointer barely moved. MoreMovieTvCommand
 * navigates the inner region to the "more" view.
 */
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
using static DalroTia.Resources.Extensions.PrismManager;

namespace DalroTia.Resources.UserControls.Movielists.ViewModels;

internal class MovielistsPopularViewModel : BindableBase, INavigationAware
{

    #region 变量
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;

    private List<MovielistClassifyItem>? _lstMovielist;
    public List<MovielistClassifyItem>? LstMovielist
    {
        get => _lstMovielist;
        set => SetProperty(ref _lstMovielist, value);
    }
    #endregion

    public MovielistsPopularViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // The lambda captures Start, so its value persists between command calls. It stays at the
        // default (0,0) if no null call came first.
        System.Windows.Point Start = default;
        NavigateDetailCommand = new DelegateCommand<object>(p =>
        {
            if (p == null)
            {
                Start = System.Windows.Input.Mouse.GetPosition(null);
                return;
            }
            System.Windows.Point MouseRightButtonUp = System.Windows.Input.Mouse.GetPosition(null); ;
            System.Windows.Vector vector = MouseRightButtonUp - Start;
            // A move at or beyond the system drag threshold on either axis counts as a drag, such
            // as scrolling, and opens nothing. For example, with a threshold of 4, a horizontal
            // move of 4 aborts and a move of 3 proceeds.
            if (Math.Abs(vector.X) >= System.Windows.SystemParameters.MinimumHorizontalDragDistance || Math.Abs(vector.Y) >= System.Windows.SystemParameters.MinimumVerticalDragDistance)
            { return; }

            if (p is MovielistItem model)
            {
                // A nonzero lid opens the playlist detail view and lid 0 opens the playlist list
                // view. The request goes to the main window view model as a message rather than
                // through the region manager.
                var toView = model.lid != 0 ? PlaylistDetailView : PlaylistListView;
                _eventAggregator?.GetEvent<MessageSentEvent>()
                    ?.Publish(new KeyDictionary(MainWindowViewModel,
                        new Dictionary<string, object>
                        {
                            [MainViewRegionName] = toView,
                            ["value"] = model
                        }));
            }
        });
        MoreMovieTvCommand = new DelegateCommand<object>(p => MoreMovieTv(p));
    }

    public DelegateCommand<object> NavigateDetailCommand { get; set; }

    public DelegateCommand<object> MoreMovieTvCommand { get; set; }

    /// <summary>
    /// Returning true lets Prism reuse this instance, which is what keeps LstMovielist cached
    /// across visits.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {

    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loading happens only while the list is null, so a return visit keeps loaded data. A
        // failed load leaves null, so the next visit shows the skeletons and requests again.
        if (LstMovielist == null)
        {
            LstMovielist = new List<MovielistClassifyItem>
            {
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },
                new MovielistClassifyItem
                {name="Loading",type="SkeletonScreen",list=new List<MovielistItem>(){new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(),new MovielistItem(), } },


            };
            // No scheduler is given, so the continuation may run off the UI thread and set
            // LstMovielist there.
            _ = MbpInterface.Playlists_list_v4Async("all", 1).ContinueWith(t =>
              {
                  var data = IFHandle.Analyze<List<MovielistClassifyItem>>(t.Result, out var codeMsgModel);
                  // A null parse result clears the list, which makes the next navigation retry.
                  if (data != null)
                      LstMovielist = data;
                  else
                      LstMovielist = null;
              });
        }
    }

    /// <summary>
    /// 打开更多影视短剧动漫页面
    /// </summary>
    /// <param name="p"></param>
    void MoreMovieTv(object? p)
    {
        // The command parameter is passed on under "value" to the view loaded in the inner region.
        _regionManager.RequestNavigate(MovielistsViewRegionName, MovielistsMoreView, new NavigationParameters { { "value", p } });
    }
}
