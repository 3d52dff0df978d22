/*
 * Drives a scrolling list of the "collect" playlists, fetched ten at a time through
 * MbpInterface.Playlists_list_v4Async and parsed by IFHandle.Analyze. OnNavigatedTo shows skeleton
 * placeholders and then swaps in the first page, and LstScrollChangedCommand appends later pages
 * as the list nears its bottom. The Loading model is the shared state. Its IsLoading,
 * IsLoadingMore and IsLastPage flags keep requests from overlapping or running past the end, and
 * IndexPage tracks the page. NavigateDetailCommand tells a click from a drag and asks the main
 * window to open the chosen playlist.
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
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.Movielists.ViewModels
{
    internal class MovielistsCollectionsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private LoadingMoreModel _loading;
        private ObservableCollection<MovielistItem> _lstMovielist;

        public LoadingMoreModel Loading
        {
            // Created lazily, so the command guards and OnNavigatedTo can read the flags before
            // any setter runs.
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        public ObservableCollection<MovielistItem> LstMovielist
        {
            get => _lstMovielist;
            set => SetProperty(ref _lstMovielist, value);
        }
        public MovielistsCollectionsViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Captured by the closure below, so the press call and the release call share this one
            // position.
            Point Start = default;
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null parameter marks the press and records where it started; any other
                // parameter marks the release.
                if (p == null)
                {
                    Start = Mouse.GetPosition(null);
                    return;
                }
                Point End = Mouse.GetPosition(null);
                var vector = End - Start;
                // Counts as a click only if the pointer moved less than the system drag distance
                // on both axes, so dragging or scrolling the list opens nothing.
                var isMinimumDrag = Math.Abs(vector.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(vector.Y) < SystemParameters.MinimumVerticalDragDistance;
                if (isMinimumDrag && p is MovielistItem movielist)
                {
                    // An item whose lid is 0 opens the list view; any other lid opens the detail
                    // view.
                    string url = movielist.lid == 0 ? PrismManager.PlaylistListView : PrismManager.PlaylistDetailView;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, url }, { "value", movielist } }));
                }
            });
            LstScrollChangedCommand = new DelegateCommand<object>(async p =>
            {
                // Fetches only when no page is in flight, the first load has finished, the end has
                // not been reached and the helper reports the scroll is at the bottom or the list
                // has space.
                if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // The page number is advanced before the request. For example, IndexPage 1
                    // becomes 2 and asks for page 2 with 10 items.
                    var lstMov = IFHandle.Analyze<ObservableCollection<MovielistItem>>(await MbpInterface.Playlists_list_v4Async("collect", ++Loading.IndexPage, 10), out _);
                    if (lstMov != null)
                    {
                        if (lstMov.Count > 0)
                        {
                            LstMovielist.AddRange(lstMov);
                        }
                        else
                        {
                            Loading.IsLastPage = true;
                        }
                    }
                    else
                    {
                        // A failed parse rolls the page back, so the next scroll asks for the same
                        // page again.
                        --Loading.IndexPage;
                    }
                    Loading.IsLoadingMore = false;
                }
            });
        }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        /// <summary>
        /// Neither view nor view model is kept or reused when navigating, so every visit starts
        /// with fresh state.
        /// </summary>
        public bool KeepAlive => false;
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            Loading.IsLoading = true;
            // Holds 35 references to one placeholder item, which act as skeleton rows while the
            // request runs.
            LstMovielist = new(Enumerable.Repeat(new MovielistItem() { IsSkeletonScreen = true }, 35));
            var lstMov = IFHandle.Analyze<ObservableCollection<MovielistItem>>(await MbpInterface.Playlists_list_v4Async("collect", ++Loading.IndexPage, 10), out _);
            // On a null result the skeletons stay and IsLoading stays true, which also keeps the
            // scroll command from fetching.
            if (lstMov != null)
            {
                LstMovielist = lstMov;
                Loading.IsLoading = false;
            }
        }
    }
}
