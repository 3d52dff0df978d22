/*
 * Shows the playlists of one category and pages more in as the user scrolls. OnNavigatedTo takes
 * the category from the "value" navigation parameter. It runs the first request inside a
 * LoadingView dialog and reads the raw reply from the dialog's "request" result.
 * LstScrollChangedCommand then loads further pages of ten with the same category type. The Loading
 * model's page counter and flags are shared by both paths, so the first load and the scroll loads
 * never overlap. ReturnCommand goes back in the movielists region's navigation journal, and
 * NavigateDetailCommand opens a playlist when a click is not a drag.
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
using System.Windows;
using System.Collections.Generic;
using System;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.Movielists.ViewModels
{
    internal class MovielistsMoreViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private LoadingMoreModel _loading;
        private MovielistClassifyItem _movielistClassify;
        private ObservableCollection<MovielistItem> _lstMovielist;
        public LoadingMoreModel Loading
        {
            get => _loading ?? (_loading = new LoadingMoreModel());
            set => SetProperty(ref _loading, value);
        }

        public MovielistClassifyItem MovielistClassify
        {
            get => _movielistClassify;
            set => SetProperty(ref _movielistClassify, value);
        }

        public ObservableCollection<MovielistItem> LstMovielist
        {
            get => _lstMovielist;
            set => SetProperty(ref _lstMovielist, value);
        }
        public MovielistsMoreViewModel(IDialogService dialog, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            Point Start = default;
            ReturnCommand = new DelegateCommand<object>(p =>
            {
                // Steps back through the journal of the movielists region, not the main region.
                _regionManager.Regions[PrismManager.MovielistsViewRegionName].NavigationService.Journal.GoBack();
            });
            // The first call, with null, records the press point; the second call, with the item,
            // compares the release point against it.
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                if (p == null)
                {
                    Start = Mouse.GetPosition(null);
                    return;
                }
                Point End = Mouse.GetPosition(null);
                var vector = End - Start;
                // Both axes must stay under the system minimum drag distance for the release to
                // count as a click.
                var isMinimumDrag = Math.Abs(vector.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(vector.Y) < SystemParameters.MinimumVerticalDragDistance;
                if (isMinimumDrag && p is MovielistItem movielist)
                {
                    // A lid of 0 opens the list view; any other lid opens the detail view.
                    string url = movielist.lid == 0 ? PrismManager.PlaylistListView : PrismManager.PlaylistDetailView;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, url }, { "value", movielist } }));
                }
            });
            LstScrollChangedCommand = new DelegateCommand<object>(async p =>
            {
                // The IsLoading check keeps this from firing while the dialog's first load is
                // still running.
                if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // A null category type is sent as an empty string. The page counter is
                    // advanced before the call, with 10 items per page.
                    var lstMov = IFHandle.Analyze<ObservableCollection<MovielistItem>>(await MbpInterface.Playlists_list_v4Async(MovielistClassify.type ?? "", ++Loading.IndexPage, 10), out _);
                    if (lstMov != null)
                    {
                        if (lstMov.Count > 0)
                        {
                            // The list can still be null here if the first load failed, so the
                            // first page that succeeds becomes the list.
                            if (LstMovielist == null)
                            {
                                LstMovielist = lstMov;
                            }
                            else
                            {
                                LstMovielist.AddRange(lstMov);
                            }
                        }
                        else
                        {
                            Loading.IsLastPage = true;
                        }
                    }
                    else
                    {
                        // Rolls the page back after a failed parse, so the next scroll retries
                        // that page.
                        --Loading.IndexPage;
                    }
                    Loading.IsLoadingMore = false;
                }
            });
        }
        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        /// <summary>
        /// A new view model is made on every navigation, so Loading and the list start empty each
        /// time.
        /// </summary>
        public bool KeepAlive => false;
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Any other or missing "value" parameter leaves the view empty, with no request made.
            if (navigationContext.Parameters.GetValue<object>("value") is MovielistClassifyItem movielistClassify)
            {
                Loading.IsLoading = true;
                MovielistClassify = movielistClassify;
                // The task is started here and handed to the dialog, and the callback reads the
                // reply from the dialog's "request" parameter.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_list_v4Async(MovielistClassify.type ?? "", ++Loading.IndexPage, 10) } }, args =>
                {
                    var lstMov = IFHandle.Analyze<ObservableCollection<MovielistItem>>(args.Parameters.GetValue<string>("request"), out _);
                    if (lstMov != null)
                    {
                        LstMovielist = lstMov;
                    }
                    else
                    {
                        // On failure the page number is restored and the list stays null.
                        // IsLoading is still cleared, so scrolling can retry.
                        --Loading.IndexPage;
                    }
                    Loading.IsLoading = false;
                });
            }
        }
    }
}
