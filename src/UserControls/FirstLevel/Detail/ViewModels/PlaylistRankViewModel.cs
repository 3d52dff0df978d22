/*
 * View model for a playlist ranking page with three boards chosen by State: 0 is total, 1 is day,
 * 2 is month. Each board has its own PlaylistRankModel holding its list, page number and loading
 * flags, so switching boards keeps each one's progress. OnNavigatedTo loads only page 1 of the
 * total board through a loading dialog. RankStateChangedCommand waits 200 ms, then reloads page 1
 * of whichever board State names and replaces that board's model. The scroll command appends the
 * next page to the board State names at that moment. Return and detail commands publish main
 * window messages instead of navigating directly.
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
using System.Threading.Tasks;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
    class PlaylistRankViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        public PlaylistRankViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            this._eventAggregator = eventAggregator;
            this._dialog = dialog;

            // The command parameter is ignored; the main window view model is asked to step its
            // main region back.
            ReturnCommand ??= new DelegateCommand<object>((p) => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, "GoBack" } })));

            NavigateDetailCommand ??= new DelegateCommand<object>((p) =>
            {
                // Only a PlaylistDetailModel parameter navigates; anything else, including null,
                // is ignored. The detail is passed under "value".
                if (p is PlaylistDetailModel detail)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView }, { "value", detail } }));
                }
            });

            LstScrollChangedCommand ??= new DelegateCommand<object>(async (p) =>
            {
                // The bottom check runs once; State then picks which board's model is checked and
                // extended.
                if (UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    switch (State)
                    {
                        case 0:
                            // Each board has its own LastPage and IsLoadingMore, so a load running
                            // on one board does not block scrolling on another.
                            if (!PlaylistRankAll.LastPage && !PlaylistRankAll.IsLoadingMore)
                            {
                                PlaylistRankAll.IsLoadingMore = true;
                                PlaylistRankModel playlist = PlaylistRankAll;
                                int page;
                                // Page is advanced before the call and num is the page requested,
                                // e.g. after page 1 of the total board, Page becomes 2 and "total"
                                // page 2 is fetched with 20 items.
                                int num = page = PlaylistRankAll.Page + 1;
                                playlist.Page = page;
                                // The loaded items are read from msg.data below, not from the
                                // value Analyze returns.
                                IFHandle.Analyze<List<PlaylistDetailModel>>(await MbpInterface.Playlists_rankingAsync("total", num, 20), out CodeMsgModel msg);
                                if (msg.data is List<PlaylistDetailModel> list)
                                {
                                    if (list.Count > 0)
                                    {
                                        PlaylistRankAll.List.AddRange(list);
                                    }
                                    else
                                    {
                                        // An empty page ends scroll loading for this board until
                                        // RankStateChangedCommand replaces its model.
                                        PlaylistRankAll.LastPage = true;
                                    }
                                }
                                else
                                {
                                    // On failure the counter is rolled back so the next scroll
                                    // retries the same page; the tooltip shows the message.
                                    PlaylistRankModel playlist2 = PlaylistRankAll;
                                    int page2;
                                    num = (page2 = PlaylistRankAll.Page - 1);
                                    playlist2.Page = page2;
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                                // Reached on both paths once the await completes, so this board
                                // can load again.
                                PlaylistRankAll.IsLoadingMore = false;
                            }
                            break;
                        case 1:
                            // Day board: same steps as case 0, using the "day" ranking and
                            // PlaylistRankDay.
                            if (!PlaylistRankDay.LastPage && !PlaylistRankDay.IsLoadingMore)
                            {
                                PlaylistRankDay.IsLoadingMore = true;
                                PlaylistRankModel playlist = PlaylistRankDay;
                                int page;
                                int num = page = PlaylistRankDay.Page + 1;
                                playlist.Page = page;
                                IFHandle.Analyze<List<PlaylistDetailModel>>(await MbpInterface.Playlists_rankingAsync("day", num, 20), out CodeMsgModel msg);
                                if (msg.data is List<PlaylistDetailModel> list)
                                {
                                    if (list.Count > 0)
                                    {
                                        PlaylistRankDay.List.AddRange(list);
                                    }
                                    else
                                    {
                                        PlaylistRankDay.LastPage = true;
                                    }
                                }
                                else
                                {
                                    PlaylistRankModel playlist2 = PlaylistRankDay;
                                    int page2;
                                    num = (page2 = PlaylistRankDay.Page - 1);
                                    playlist2.Page = page2;
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                                PlaylistRankDay.IsLoadingMore = false;
                            }
                            break;
                        case 2:
                            // Month board: same steps as case 0, using the "month" ranking and
                            // PlaylistRankMonth.
                            if (!PlaylistRankMonth.LastPage && !PlaylistRankMonth.IsLoadingMore)
                            {
                                PlaylistRankMonth.IsLoadingMore = true;
                                PlaylistRankModel playlist = PlaylistRankMonth;
                                int page;
                                int num = page = PlaylistRankMonth.Page + 1;
                                playlist.Page = page;
                                IFHandle.Analyze<List<PlaylistDetailModel>>(await MbpInterface.Playlists_rankingAsync("month", num, 20), out CodeMsgModel msg);
                                if (msg.data is List<PlaylistDetailModel> list)
                                {
                                    if (list.Count > 0)
                                    {
                                        PlaylistRankMonth.List.AddRange(list);
                                    }
                                    else
                                    {
                                        PlaylistRankMonth.LastPage = true;
                                    }
                                }
                                else
                                {
                                    PlaylistRankModel playlist2 = PlaylistRankMonth;
                                    int page2;
                                    num = (page2 = PlaylistRankMonth.Page - 1);
                                    playlist2.Page = page2;
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                                PlaylistRankMonth.IsLoadingMore = false;
                            }
                            break;
                        // Any other State value makes scrolling a no-op.
                        default:
                            break;
                    }
                }
            });

            // The parameter is ignored. State is read only after the 200 ms pause, so the board
            // loaded is whichever State holds when the delay ends.
            RankStateChangedCommand = new DelegateCommand<object>(async (p) =>//月,日,总榜切换
            {
                await Task.Delay(200);
                switch (State)
                {
                    case 0:
                        // Always fetches page 1, whatever was loaded before. The task starts here
                        // and the loading dialog reports its result through the callback.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.Playlists_rankingAsync("total", 1, 20) } }, args =>//任务加载弹窗
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                // Yes means the task finished; the raw response under "request" is
                                // parsed into the collection to bind.
                                ObservableCollection<PlaylistDetailModel>? list = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                                if (list != null)
                                {
                                    // A new model replaces the old one, discarding appended pages.
                                    // Page is set to 1 so the next scroll asks for page 2.
                                    this.PlaylistRankAll = new() { Page = 1, List = list };
                                }
                                else
                                {
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    // A failed parse keeps the old model and stays on the page,
                                    // only showing the message. A cancelled dialog changes
                                    // nothing.
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                            }
                        });
                        break;
                    case 1:
                        // Day board: same steps as case 0, producing a new PlaylistRankDay.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.Playlists_rankingAsync("day", 1, 20) } }, args =>//任务加载弹窗
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                ObservableCollection<PlaylistDetailModel>? list = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                                if (list != null)
                                {
                                    this.PlaylistRankDay = new() { Page = 1, List = list };
                                }
                                else
                                {
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                            }
                        });
                        break;
                    case 2:
                        // Month board: same steps as case 0, producing a new PlaylistRankMonth.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.Playlists_rankingAsync("month", 1, 20) } }, args =>//任务加载弹窗
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                ObservableCollection<PlaylistDetailModel>? list = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                                if (list != null)
                                {
                                    this.PlaylistRankMonth = new() { Page = 1, List = list };
                                }
                                else
                                {
                                    DialogParameters parameters = new()
                                    {
                                        { "Msg", msg }
                                    };
                                    _dialog.ShowDialog(PrismManager.TooltipView, parameters, null);
                                }
                            }
                        });
                        break;
                    // Other State values load nothing.
                    default:
                        break;
                }

            });
        }

        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> RankStateChangedCommand { get; set; }

        /// <summary>
        /// Selected board index: 0 total, 1 day, 2 month. Both commands ignore any other value.
        /// Setting it only raises change notification; loading the newly chosen board is left to
        /// RankStateChangedCommand.
        /// </summary>
        private int _state;
        public int State
        {
            get => this._state;
            set => this.SetProperty(ref this._state, value);
        }

        private PlaylistRankModel _playlistRankAll;
        /// <summary>
        /// Lazily created, so the scroll guard can read LastPage and IsLoadingMore before the board
        /// has ever loaded.
        /// </summary>
        public PlaylistRankModel PlaylistRankAll
        {
            get => _playlistRankAll ??= new();
            set => this.SetProperty(ref this._playlistRankAll, value);
        }

        private PlaylistRankModel _playlistRankDay;
        public PlaylistRankModel PlaylistRankDay
        {
            // Stays an empty lazy model until the state command loads the day board.
            get => _playlistRankDay ??= new();
            set => this.SetProperty(ref this._playlistRankDay, value);
        }

        private PlaylistRankModel _playlistRankMonth;
        public PlaylistRankModel PlaylistRankMonth
        {
            // Stays an empty lazy model until the state command loads the month board.
            get => this._playlistRankMonth ??= new();
            set => this.SetProperty(ref this._playlistRankMonth, value);
        }


        /// <summary>
        /// With IsNavigationTarget returning false, each visit gets a fresh instance, so State and
        /// all three boards start over.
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
            // Only the total board is loaded on arrival. A failed parse or a cancelled dialog
            // leaves it empty, with no message and no navigation back.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", MbpInterface.Playlists_rankingAsync("total", 1, 20) } }, args =>//任务加载弹窗
            {
                if (args.Result == ButtonResult.Yes)
                {
                    ObservableCollection<PlaylistDetailModel>? list = IFHandle.Analyze<ObservableCollection<PlaylistDetailModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                    if (list != null)
                    {
                        // Page is set to 1 so the first scroll asks for page 2 of the total
                        // ranking.
                        this.PlaylistRankAll = new() { Page = 1, List = list };
                    }
                }
            });
        }

    }

}
