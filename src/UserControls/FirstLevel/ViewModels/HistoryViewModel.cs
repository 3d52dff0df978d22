/*
 * Backs the watch-history list. On navigation it shows skeleton placeholders, then replaces them
 * with the first page of 20 play records, and later pages are appended as the list scrolls to its
 * bottom. A shared Loading model holds the page index and the flags that stop overlapping or
 * redundant fetches. Clicks publish a navigation message to the main window, deletes change the
 * list locally before calling the server, and export opens a dialog.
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
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.ViewModels
{
    class HistoryViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> HistoryDeleteCommand { get; set; }
        public DelegateCommand ExportCommand { get; set; }
        /// <summary>
        /// False, together with IsNavigationTarget returning false, makes Prism build a fresh
        /// instance for each visit, so paging state starts over every time.
        /// </summary>
        public bool KeepAlive => false;

        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading { get => _loading ?? (_loading = new LoadingMoreModel()); set => SetProperty(ref _loading, value); }
        private ObservableCollection<MTDetailModel> _lstMovies;
        public ObservableCollection<MTDetailModel> LstMovies { get => _lstMovies; set => SetProperty(ref _lstMovies, value); }
        public HistoryViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Captured by the command's closure so the press and release calls share one starting
            // pointer position.
            Point Start = default;
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // The command is invoked twice per click: with null on press to record the start,
                // then with the item on release. It navigates only if the pointer moved less than
                // the system drag distance on both axes, so a drag does not open details.
                if (p is null)
                {
                    Start = Mouse.GetPosition(null);
                }
                else
                {
                    Point end = Mouse.GetPosition(null);
                    Vector diff = end - Start;
                    if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        // A box_type of 1 opens the movie detail view and any other value opens
                        // the TV detail view; the model is passed under the "value" key.
                        if (p is MTDetailModel model)
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(windowName: PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                            {
                                { PrismManager.MainViewRegionName,(model.box_type==1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView)},
                                { "value",model},
                            }));
                    }
                }
            });
            LstScrollChangedCommand = new DelegateCommand<object>(async p =>
            {
                // All three flags must be clear, so a scroll event cannot start a second fetch
                // while one is running or after the end has been reached.
                if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    Loading.IsLoadingMore = true;
                    // IndexPage is advanced before the request. If Analyze yields no collection it
                    // is stepped back, for example from 3 to 2, so the next scroll asks for page 3
                    // again. An empty page marks the end of the history.
                    if (IFHandle.Analyze<ObservableCollection<MTDetailModel>>(await MbpInterface.Movie_play_recordAsync("get", ++Loading.IndexPage, 20), out CodeMsgModel cmm) is ObservableCollection<MTDetailModel> models)
                    {
                        if (models.Count > 0)
                            LstMovies.AddRange(models);
                        else
                            Loading.IsLastPage = true;
                    }
                    else
                        Loading.IndexPage--;

                    Loading.IsLoadingMore = false;
                }
            });
            HistoryDeleteCommand = new DelegateCommand<object>(p =>
            {
                // With an item, only that record is removed, by id and box_type. Without one, the
                // whole history is cleared and IsLastPage stops further paging.
                if (p is MTDetailModel _model)
                {
                    LstMovies?.Remove(_model);
                    _ = MbpInterface.Movie_play_recordAsync("del", 0, 0, _model.id, _model.box_type);
                }
                else
                {
                    Loading.IsLastPage = true;
                    LstMovies = new ObservableCollection<MTDetailModel>();
                    _ = MbpInterface.Movie_play_recordAsync("delall");
                }
            });
            ExportCommand = new DelegateCommand(() =>
            {
                // Passes "history" as the export source; the close callback ignores the result.
                _dialog.ShowDialog(PrismManager.LibraryExportView, new DialogParameters { { "source", "history" }, }, _ => { });
            });
        }
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (!Loading.IsLoading)
            {
                // While IsLoading is set, the scroll command does not fetch; it is cleared only
                // when this fetch yields a collection.
                Loading.IsLoading = true;
                // The 24 entries are one placeholder instance repeated, and they are shown until
                // the real page replaces the whole collection.
                LstMovies = new ObservableCollection<MTDetailModel>(Enumerable.Repeat(new MTDetailModel { IsSkeletonScreen = true }, 24));
                if (IFHandle.Analyze<ObservableCollection<MTDetailModel>>(await MbpInterface.Movie_play_recordAsync("get", ++Loading.IndexPage, 20), out CodeMsgModel cmm) is ObservableCollection<MTDetailModel> lsts)
                {
                    LstMovies = lsts;
                    Loading.IsLoading = false;
                }
            }
        }
    }
}
