/*
 * View model for reordering the user's own playlists. On each navigation it downloads every page
 * of the "mine" playlists, 500 at a time, and records their lid order as the baseline. The view
 * reorders items through MoveItem, and RuleSortCommand can replace the list with a server-sorted
 * one. HasChanges compares the current lid sequence with the baseline, and RaiseChanges must
 * follow any list or loading change so the save button and bound flags refresh. Saving sends
 * descending order numbers for all items, cancel asks before discarding changes, and both end by
 * navigating back to the mine view.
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
using System.Threading.Tasks;
using System.Windows;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.ViewModels
{
    class MovielistsSortEditViewModel : Prism.Mvvm.BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Page size for the full-list downloads; pages are requested until one comes back empty.
        /// </summary>
        private const int PageLimit = 500;

        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;

        private bool _isLoading;
        /// <summary>
        /// Guard shared by LoadAllAsync and OnRuleSortAsync so that only one full download runs at
        /// a time; it raises no change notification.
        /// </summary>
        private bool _isLoadingAll;
        private bool _hasLoadError;
        private bool _isSortPopupOpen;
        private ObservableCollection<MovielistItem> _lstMovielist = new ObservableCollection<MovielistItem>();
        /// <summary>
        /// Baseline lid sequence for HasChanges. It is set after the initial load and after a
        /// successful save, but not after a rule sort, so a rule sort counts as an unsaved change.
        /// </summary>
        private List<int> _initialOrder = new List<int>();
        /// <summary>
        /// -1 means no rule sort is active; a successful rule sort sets it and a manual move resets
        /// it.
        /// </summary>
        private int _currentRuleSortIndex = -1;

        //规则排序的 key 与文案，1:1 映射，索引 [0] 对应 API name_asc，[1] 对应 name_desc，依次类推
        private static readonly string[] RuleSortKeys = { "name_asc", "name_desc", "dateline_desc", "dateline_asc" };
        /// <summary>
        /// OnRuleSortAsync matches titles by exact string, so each title must stay at the same
        /// index as its key.
        /// </summary>
        private static readonly string[] RuleSortTitles = { "Name from A-Z", "Name from Z-A", "Latest Added", "Earliest Added" };

        public MovielistsSortEditViewModel(IEventAggregator eventAggregator, IDialogService dialog, IRegionManager regionManager)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            _regionManager = regionManager;

            CancelCommand = new DelegateCommand<object>(_ => OnCancel());
            SaveCommand = new DelegateCommand<object>(_ => OnSave(), _ => CanSave);
            RetryCommand = new DelegateCommand<object>(async _ => await LoadAllAsync(sort: null, resetInitialOrder: true));
            RuleSortCommand = new DelegateCommand<object>(async p => await OnRuleSortAsync(p));
        }

        #region Properties

        public ObservableCollection<MovielistItem> LstMovielist
        {
            get { return _lstMovielist; }
            set
            {
                // RaiseChanges runs only when the collection instance itself changes; edits inside
                // the same collection need an explicit call, as MoveItem makes.
                if (SetProperty(ref _lstMovielist, value))
                    RaiseChanges();
            }
        }

        public int CurrentRuleSortIndex
        {
            get { return _currentRuleSortIndex; }
            set { SetProperty(ref _currentRuleSortIndex, value); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public bool HasLoadError
        {
            get { return _hasLoadError; }
            set { SetProperty(ref _hasLoadError, value); }
        }

        public bool IsSortPopupOpen
        {
            get { return _isSortPopupOpen; }
            set { SetProperty(ref _isSortPopupOpen, value); }
        }

        public bool HasChanges
        {
            get
            {
                // The check compares lids position by position: a baseline of 7,3,9 against a
                // current 3,7,9 differs at index 0 and returns true, while the same lids in the
                // same order return false.
                if (LstMovielist == null || _initialOrder == null)
                    return false;
                if (LstMovielist.Count != _initialOrder.Count)
                    return true;
                for (int i = 0; i < LstMovielist.Count; i++)
                {
                    if (LstMovielist[i].lid != _initialOrder[i])
                        return true;
                }
                return false;
            }
        }

        public bool CanSave => HasChanges && !IsLoading;

        /// <summary>
        /// The list is hidden while loading and after a failed full load.
        /// </summary>
        public bool ShowList => !IsLoading && !HasLoadError;

        #endregion

        #region Commands

        public DelegateCommand<object> CancelCommand { get; }
        public DelegateCommand<object> SaveCommand { get; }
        public DelegateCommand<object> RetryCommand { get; }
        public DelegateCommand<object> RuleSortCommand { get; }

        #endregion

        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Each navigation reloads the full list with no sort key and resets the baseline.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            await LoadAllAsync(sort: null, resetInitialOrder: true);
        }

        #region Public methods (called by view for drag move)

        /// <summary>
        /// Moving index 0 to index 2 in A,B,C removes A to give B,C and then inserts it at 2 to
        /// give B,C,A. Equal or out-of-range indices are ignored, and a real move clears the rule
        /// sort index because the list no longer matches any rule.
        /// </summary>
        public void MoveItem(int from, int to)
        {
            if (from == to || from < 0 || to < 0 || from >= LstMovielist.Count || to >= LstMovielist.Count)
                return;
            var item = LstMovielist[from];
            LstMovielist.RemoveAt(from);
            LstMovielist.Insert(to, item);
            CurrentRuleSortIndex = -1;
            RaiseChanges();
        }

        #endregion

        #region Loading / actions

        private async Task LoadAllAsync(string sort, bool resetInitialOrder)
        {
            // A second call while a full load or rule sort is running returns at once instead of
            // interleaving pages.
            if (_isLoadingAll)
                return;
            _isLoadingAll = true;
            IsLoading = true;
            HasLoadError = false;
            RaiseChanges();

            try
            {
                var collected = new List<MovielistItem>();
                int page = 1;
                while (true)
                {
                    // A null result aborts the whole load: the pages already collected are
                    // dropped, the error flag is set and the message is shown, and the finally
                    // block still clears the loading state.
                    var lst = IFHandle.Analyze<ObservableCollection<MovielistItem>>(
                        await MbpInterface.Playlists_list_v4Async("mine", page, PageLimit, 0, sort), out var msg);
                    if (lst == null)
                    {
                        HasLoadError = true;
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                        return;
                    }
                    if (lst.Count == 0)
                        break;
                    collected.AddRange(lst);
                    page++;
                }

                // The list is replaced only after every page has succeeded.
                LstMovielist = new ObservableCollection<MovielistItem>(collected);
                if (resetInitialOrder)
                    _initialOrder = LstMovielist.Select(x => x.lid).ToList();
                RaiseChanges();
            }
            finally
            {
                IsLoading = false;
                _isLoadingAll = false;
                RaiseChanges();
            }
        }

        private async Task OnRuleSortAsync(object p)
        {
            IsSortPopupOpen = false;
            // 纯数字按索引，文案字符串按 RuleSortTitles 查表，匹配不到就直接丢弃
            var index = p switch
            {
                int i => i,
                string s when int.TryParse(s, out var i) => i,
                string s => Array.IndexOf(RuleSortTitles, s),
                _ => -1
            };
            if (index < 0 || index >= RuleSortKeys.Length || _isLoadingAll)
                return;

            var sortKey = RuleSortKeys[index];
            // The snapshot of the list and rule index lets a failed sort restore the previous
            // state, including unsaved manual moves.
            var snapshot = LstMovielist.ToList();
            var snapshotRuleIndex = CurrentRuleSortIndex;
            _isLoadingAll = true;
            IsLoading = true;
            RaiseChanges();

            try
            {
                var collected = new List<MovielistItem>();
                int page = 1;
                CodeMsgModel failCode = null;
                while (true)
                {
                    var lst = IFHandle.Analyze<ObservableCollection<MovielistItem>>(
                        await MbpInterface.Playlists_list_v4Async("mine", page, PageLimit, 0, sortKey), out var msg);
                    // Unlike LoadAllAsync, a failure here keeps the old list rather than setting
                    // HasLoadError.
                    if (lst == null)
                    {
                        failCode = msg;
                        break;
                    }
                    if (lst.Count == 0)
                        break;
                    collected.AddRange(lst);
                    page++;
                }

                if (failCode != null)
                {
                    LstMovielist = new ObservableCollection<MovielistItem>(snapshot);
                    CurrentRuleSortIndex = snapshotRuleIndex;
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", failCode } });
                }
                else
                {
                    LstMovielist = new ObservableCollection<MovielistItem>(collected);
                    // The baseline is not updated, so the server-sorted order shows as a change
                    // unless it matches the last loaded or saved order.
                    CurrentRuleSortIndex = index;
                }
                RaiseChanges();
            }
            finally
            {
                IsLoading = false;
                _isLoadingAll = false;
                RaiseChanges();
            }
        }

        /// <summary>
        /// With no changes it leaves at once; otherwise it asks first, leaves only on Yes and keeps
        /// the edits on any other answer.
        /// </summary>
        private void OnCancel()
        {
            if (!HasChanges)
            {
                NavigateBackToMine();
                return;
            }
            _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "discard your editing content" } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                    NavigateBackToMine();
            });
        }

        private void OnSave()
        {
            if (!CanSave)
                return;
            // Orders count down from the list length: with three items the first gets 3, the
            // second 2 and the last 1, so the top item has the highest order.
            var totalCount = LstMovielist.Count;
            var lstmodel = LstMovielist.Select((item, index) => new Dictionary<string, object>
            {
                { "id", item.lid },
                { "order", totalCount - index }
            }).ToList();

            // The sort request starts here and is handed to the loading dialog; the callback reads
            // the response string from the dialog's "request" parameter.
            var parameters = new DialogParameters { { "task", MbpInterface.Playlists_sort_v3Async(lstmodel) } };
            _dialog.ShowDialog(PrismManager.LoadingView, parameters, args =>
            {
                if (args.Result != ButtonResult.Yes)
                    return;
                IFHandle.Analyze<dynamic>(args.Parameters.GetValue<string>("request"), out var msg);
                // Code 1 counts as success: the current order becomes the new baseline, so
                // HasChanges turns false before the success tooltip leads back to the mine view.
                if (msg.code == 1)
                {
                    _initialOrder = LstMovielist.Select(x => x.lid).ToList();
                    RaiseChanges();
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = "Save success" } } }, _ =>
                    {
                        NavigateBackToMine();
                    });
                }
                else
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                }
            });
        }

        /// <summary>
        /// Switches the movielists region to the mine view and publishes an RBtnMINE message
        /// addressed to MovielistsView.
        /// </summary>
        private void NavigateBackToMine()
        {
            _regionManager.RequestNavigate(PrismManager.MovielistsViewRegionName, PrismManager.MovielistsMineView);
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MovielistsView, new Dictionary<string, object>
            {
                { "RBtnMINE", null }
            }));
        }

        /// <summary>
        /// HasChanges, CanSave and ShowList are computed properties, so their notifications and the
        /// save command's enabled state must be raised by hand together.
        /// </summary>
        private void RaiseChanges()
        {
            RaisePropertyChanged(nameof(HasChanges));
            RaisePropertyChanged(nameof(CanSave));
            RaisePropertyChanged(nameof(ShowList));
            SaveCommand.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
