/*
 * Backs the recommended-titles page. It loads recommendations in pages of 20 from MbpInterface,
 * shows 24 skeleton placeholders until the first page arrives, and appends more pages as the list
 * reaches its bottom. Navigating here or away tells the library view model whether this tab is
 * active, and arriving also starts the first load. A message carrying "FilterDialog" reloads the
 * recommendations and replaces the list. Loading holds the shared paging state: IndexPage is
 * raised before each request and lowered again when the response yields no list, so that page is
 * asked for again.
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels
{
    class MyLibraryRecommendedViewModel : BindableBase, INavigationAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        private LoadingMoreModel? _loading;
        private ObservableCollection<MTDetailModel> _lstMovies = null!;

        public LoadingMoreModel Loading
        {
            // Created lazily so that bindings and the scroll guard never meet null before
            // OnNavigatedTo assigns a fresh model.
            get => _loading ??= new LoadingMoreModel();
            set => SetProperty(ref _loading, value);
        }

        public ObservableCollection<MTDetailModel> LstMovies
        {
            get => _lstMovies;
            set => SetProperty(ref _lstMovies, value);
        }

        public MyLibraryRecommendedViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            // The filter lets only messages keyed to this view model reach OnMessageReceived, and
            // the handler runs on the publisher's thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg =>
            {
                return msg.Key.Equals(PrismManager.MyLibraryRecommendedViewModel);
            });

            // Captured by the command below and shared between its two calls: the press call
            // records it and the release call compares against it.
            Point start = default;
            // Expected to be called with null on press and with the item on release. Navigation
            // happens only if the pointer moved less than the system drag distance on both axes,
            // so a drag never opens details. With thresholds of 4, a move of (2, 1) navigates and
            // a move of (6, 0) does not.
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                if (p is null)
                {
                    start = Mouse.GetPosition(null);
                    return;
                }

                Point mouseRealPoint = Mouse.GetPosition(null);
                Vector diff = mouseRealPoint - start;
                if (SystemParameters.MinimumHorizontalDragDistance > Math.Abs(diff.X)
                    && SystemParameters.MinimumVerticalDragDistance > Math.Abs(diff.Y))
                {
                    if (p is MTDetailModel mtdetail)
                    {
                        // box_type 1 opens the movie detail view and any other value opens the TV
                        // detail view, with the item passed under "value".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            { PrismManager.MainViewRegionName, mtdetail.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView },
                            { "value", mtdetail }
                        }));
                    }
                }
            });

            LstScrollChangedCommand = new DelegateCommand<object>(async p =>
            {
                // These guards keep requests from overlapping: nothing loads during the initial or
                // filter load, while another append is pending, or once an empty page has marked
                // the end.
                if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // Pre-increment: after the first load IndexPage is 1, so this requests page 2.
                    List<MTDetailModel>? model = (await MbpInterface.User_recommend_listAsync(++Loading.IndexPage, 20))
                        .Analyze<List<MTDetailModel>>(out _, name: "list");
                    if (model is not null)
                    {
                        // An empty page marks the end, and a null result rolls the index back so
                        // the next scroll retries the same page.
                        if (model.Count > 0)
                            LstMovies.AddRange(model);
                        else
                            Loading.IsLastPage = true;
                    }
                    else
                        --Loading.IndexPage;
                    Loading.IsLoadingMore = false;
                }
            });
        }

        public DelegateCommand<object> NavigateDetailCommand { get; set; }

        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        private async void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? viewDatas = message.Value;
            if (viewDatas is not null && viewDatas.ContainsKey("FilterDialog"))
            {
                Loading = new LoadingMoreModel { IsLoading = true };
                // The reload is awaited first, so the list fetch only starts after it completes.
                await MbpInterface.User_recommend_reloadAsync();
                List<MTDetailModel>? model = (await MbpInterface.User_recommend_listAsync(++Loading.IndexPage, 20))
                    .Analyze<List<MTDetailModel>>(out _, name: "list");
                if (model is not null)
                {
                    // The list is replaced rather than appended, so earlier pages and placeholders
                    // disappear.
                    LstMovies = new ObservableCollection<MTDetailModel>(model);
                }
                else
                    --Loading.IndexPage;
                Loading.IsLoading = false;
            }
        }

        #region INavigationAware

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>()
            {
                { "IsRecommended",false }
            }));
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryViewModel, new Dictionary<string, object>()
            {
                { "IsRecommended",true }
            }));

            Loading = new LoadingMoreModel { IsLoading = true };
            // Enumerable.Repeat places the same placeholder instance in all 24 slots.
            LstMovies = new ObservableCollection<MTDetailModel>(Enumerable.Repeat(new MTDetailModel { IsSkeletonScreen = true }, 24));
            // Not awaited: navigation returns at once, and the placeholders stay until this
            // continuation swaps in the real list.
            MbpInterface.User_recommend_listAsync(++Loading.IndexPage, 20).ContinueWith(t =>
            {
                List<MTDetailModel>? model = t.Result.Analyze<List<MTDetailModel>>(out _, name: "list");
                if (model is not null)
                {
                    LstMovies = new ObservableCollection<MTDetailModel>(model);
                }
                else
                    --Loading.IndexPage;
                Loading.IsLoading = false;
            });
        }
        #endregion
    }
}
