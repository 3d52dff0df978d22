/*
 * View model for a page that lists the playlists belonging to one MovielistItem, fetched 20 at a
 * time. OnNavigatedTo takes the item from the "value" navigation parameter, advances Playlist.Page
 * and hands the first request to a loading dialog. On success the parsed collection replaces
 * Playlist.List; on failure or cancel the page publishes "GoBack" to the main window. Later pages
 * come from the scroll command, which appends to the same Playlist model and keeps its Page,
 * LastPage and IsLoadingMore flags consistent across calls. The return and detail commands publish
 * MessageSentEvent messages addressed to the main window view model instead of navigating the
 * region themselves.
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
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
    class PlaylistListViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        public PlaylistListViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._eventAggregator = eventAggregator;
            this._dialog = dialog;

            // The command parameter is ignored; the message asks the main window view model to
            // step its main region back.
            ReturnCommand ??= new DelegateCommand<object>((p) => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, "GoBack" } })));

            NavigateDetailCommand ??= new DelegateCommand<object>((p) =>
            {
                // Only a PlaylistDetailModel parameter navigates; any other value, including null,
                // does nothing. The detail travels under "value" for the target view.
                if (p is PlaylistDetailModel detail)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView }, { "value", detail } }));
                }
            });

            LstScrollChangedCommand ??= new DelegateCommand<object>(async (p) =>
            {
                // Loads only when the list is at its bottom (or leaves space), more pages remain
                // and no load is running. The handler awaits, so IsLoadingMore is what keeps two
                // scroll events from requesting the same page.
                if (UIHelper.IsScrollToBottomOrHasSpace(p) && !Playlist.LastPage && !Playlist.IsLoadingMore)
                {
                    Playlist.IsLoadingMore = true;
                    PlaylistRankModel playlist = Playlist;
                    int page;
                    // Page is advanced before the request and num holds the page asked for, e.g.
                    // Page 1 becomes 2 and page 2 is requested.
                    int num = page = Playlist.Page + 1;
                    playlist.Page = page;
                    // The loaded items are read from msg.data below, not from the value Analyze
                    // returns.
                    IFHandle.Analyze<List<PlaylistDetailModel>>(await MbpInterface.Playlists_compilations_detailAsync(MovielistItem.id, num, 20), out CodeMsgModel msg);
                    if (msg.data is List<PlaylistDetailModel> list)
                    {
                        if (list.Count > 0)
                        {
                            Playlist.List.AddRange(list);
                        }
                        else
                        {
                            // An empty page marks the end, so later scrolls stop requesting.
                            Playlist.LastPage = true;
                        }
                    }
                    else
                    {
                        // On failure the counter is rolled back, so the next scroll asks for the
                        // same page again.
                        PlaylistRankModel playlist2 = Playlist;
                        int page2;
                        num = (page2 = Playlist.Page - 1);
                        playlist2.Page = page2;
                        DialogParameters parameters = new()
                        {
                            { "Msg", msg }
                        };
                        _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                    }
                    // Reached on both success and failure once the await completes, re-enabling
                    // scroll loading.
                    Playlist.IsLoadingMore = false;
                }
            });
        }

        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        private MovielistItem _movielistItem;
        public MovielistItem MovielistItem
        {
            get => this._movielistItem;
            set => this.SetProperty(ref this._movielistItem, value);
        }

        private PlaylistRankModel _playlist;
        public PlaylistRankModel Playlist
        {
            // Lazily creates an empty model, so the scroll guard and OnNavigatedTo can read Page
            // and the flags before any data arrives.
            get => _playlist ??= new();
            set => this.SetProperty(ref this._playlist, value);
        }

        /// <summary>
        /// Together with IsNavigationTarget returning false, Prism removes this view when it is
        /// left and builds a new instance for each navigation.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.GetValue<object>("value") is MovielistItem movielistItem)
            {
                MovielistItem = movielistItem;

                // The request task is started here and passed to the loading dialog, which reports
                // back through the callback. Because Page is pre-incremented, it then holds the
                // number of the page just requested.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.Playlists_compilations_detailAsync(MovielistItem.id, ++Playlist.Page, 20) } }, args =>//任务加载弹窗
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        // Yes means the dialog finished the task; the raw response under "request"
                        // is parsed into an ObservableCollection that replaces the bound list.
                        ObservableCollection<PlaylistDetailModel>? list = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                        if (list != null)
                        {
                            this.Playlist.List = list;
                        }
                        else
                        {
                            // A failed parse leaves the page first, then shows the message in a
                            // tooltip dialog.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, "GoBack" } }));//返回盒子
                            DialogParameters parameters = new()
                            {
                                { "Msg", msg }
                            };
                            _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                        }
                    }
                    else
                    {
                        // Any other dialog result also leaves the page, without a message.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, "GoBack" } }));//返回盒子
                    }
                });
            }
        }
    }

}
