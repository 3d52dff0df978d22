/*
 * View model for a page listing another user's playlists. OnNavigatedTo takes the playlist detail
 * passed as the "playlist" parameter, shows skeleton placeholders and then fetches the first page
 * of that user's playlists. LstScrollChangedCommand appends further pages of 10 as the list nears
 * the bottom, and it shares the page counter and flags in Loading with the first load. Item clicks
 * and the back button do not navigate directly; they publish messages to the main window view
 * model.
 */
#nullable disable
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.ViewModels
{
    class MovielistsOtherViewModel : Prism.Mvvm.BindableBase, Prism.Regions.INavigationAware, Prism.Regions.IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        public MovielistsOtherViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // 详情页
            NavigateDetailCommand = new DelegateCommand<object>((p) =>
            {
                // A null parameter records the mouse position as the start point. A non-null
                // parameter measures the distance from that start, and only a movement below the
                // system minimum drag distance on both axes counts as a click.
                switch (p == null)
                {
                    case true:
                        Start = Mouse.GetPosition(null);
                        break;
                    case false:
                        var end = Mouse.GetPosition(null);
                        var diff = end - Start;
                        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                            if (p is MovielistItem movielist)
                            {
                                // A non-zero lid opens the playlist detail view and a lid of 0
                                // opens the playlist list view; both get the item under the
                                // "value" key.
                                var view = movielist.lid != 0 ? PrismManager.PlaylistDetailView : PrismManager.PlaylistListView;
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
                                {
                                    { PrismManager.MainViewRegionName, view },
                                    { "value", movielist }
                                }));
                            }
                        break;
                }
            });
            LstScrollChangedCommand = new DelegateCommand<object>(async (p) =>
            {
                // The guard stops overlapping requests and any request after the last page is
                // known; UIHelper.IsScrollToBottomOrHasSpace decides from the scroll parameter
                // whether more content is needed.
                if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // The page index is incremented before the request, so after the first load
                    // used page 1, the next scroll asks for page 2.
                    var lst = IFHandle.Analyze<ObservableCollection<MovielistItem>>(await MbpInterface.Playlists_list_v4Async("user_playlists", ++Loading.IndexPage, 10, uid: Playlist.uid), out _);
                    // A null result means the request or parse failed, so the index is rolled back
                    // and the next scroll retries the same page; an empty page marks the end of
                    // the list.
                    if (lst != null)
                    {
                        if (lst.Count > 0)
                            LstMovielist.AddRange(lst);
                        else
                            Loading.IsLastPage = true;
                    }
                    else
                        --Loading.IndexPage;
                    Loading.IsLoadingMore = false;
                }
            });
            ReturnCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>
                {
                    { PrismManager.MainViewRegionName, "GoBack" }
                }));
            });
        }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> ReturnCommand { get; set; }
        /// <summary>
        /// Mouse position stored when NavigateDetailCommand receives null and read on its next
        /// non-null call.
        /// </summary>
        private Point Start { get; set; } = new Point();
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created lazily, so the commands and OnNavigatedTo can set flags without a null
            // check.
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }
        private PlaylistDetailModel _playlist;
        public PlaylistDetailModel Playlist
        {
            get { return _playlist; }
            set { SetProperty(ref _playlist, value); }
        }
        private ObservableCollection<MovielistItem> _lstMovielist;
        public ObservableCollection<MovielistItem> LstMovielist
        {
            get { return _lstMovielist; }
            set { SetProperty(ref _lstMovielist, value); }
        }

        /// <summary>
        /// KeepAlive false together with IsNavigationTarget returning false gives each navigation a
        /// new instance with fresh Loading state.
        /// </summary>
        public bool KeepAlive => false;
        // 如果已进入此界面
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }
        // 离开此界面时
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        // 进入此界面时
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.GetValue<object>("playlist") is PlaylistDetailModel playlist)
            {
                Playlist = playlist;
                Loading.IsLoading = true;
                // Enumerable.Repeat puts the same placeholder instance into all 35 slots; the
                // whole collection is replaced once real data arrives.
                LstMovielist = new ObservableCollection<MovielistItem>(Enumerable.Repeat(new MovielistItem { IsSkeletonScreen = true }, 35));
                // If the result is null, the skeleton list stays and IsLoading remains true, which
                // also keeps LstScrollChangedCommand from requesting more pages.
                if (IFHandle.Analyze<ObservableCollection<MovielistItem>>(await MbpInterface.Playlists_list_v4Async("user_playlists", ++Loading.IndexPage, 10, uid: Playlist.uid), out _) is { } movielists)
                {
                    LstMovielist = movielists;
                    Loading.IsLoading = false;
                }
            }
        }
    }
}
