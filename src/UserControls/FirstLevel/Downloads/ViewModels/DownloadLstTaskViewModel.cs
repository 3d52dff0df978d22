/*
 * Lists every download that is not Completed and lets the user pause, resume or delete a single
 * item or all of them at once. OnNavigatedTo attaches a status handler to every download, fills
 * DownloadingItems, and raises _isNavigating until shortly after the view has loaded. The handler
 * removes items as they complete, goes back when the list empties outside that window, and
 * recomputes IsPlay. Deletions are announced to both the movie and TV detail view models with the
 * item's MTDetail and Episode ids. PlaypauseCommand accepts at most one action per 500 ms, tracked
 * in _time.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Regions;
using DalroTia.Resources.Context;
using Prism.Mvvm;
using Prism.Ioc;
using System.Collections.ObjectModel;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Downloader;
using DalroTia.Resources.Interface;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.ViewModels
{
    internal class DownloadLstTaskViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// True from OnNavigatedTo until 500 ms after the Loaded-priority callback; while it is
        /// set, an emptied list does not send the page back.
        /// </summary>
        private bool _isNavigating = false;
        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> DeleteCommand { get; set; }
        public DelegateCommand<object> PlaypauseCommand { get; set; }

        /// <summary>
        /// The bulk branch of PlaypauseCommand reads this to choose between starting all items
        /// (true) and pausing them (false).
        /// </summary>
        private bool _isPlay;
        public bool IsPlay
        {
            get { return _isPlay; }
            set { SetProperty(ref _isPlay, value); }
        }

        private ObservableCollection<EntityDownloadItem> _downloadingItems;
        public ObservableCollection<EntityDownloadItem> DownloadingItems
        {
            get { return _downloadingItems; }
            set { SetProperty(ref _downloadingItems, value); }
        }

        /// <summary>
        /// Time of the last accepted PlaypauseCommand; because it starts at construction time, a
        /// click within 500 ms of creation is refused.
        /// </summary>
        private DateTime _time = DateTime.Now;
        public DownloadLstTaskViewModel(IEventAggregator eventAggregator, IDialogService dialog, IContainerExtension container, IRegionManager regionManager)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            ReturnCommand = new DelegateCommand<object>((p) =>
            {
                _regionManager.Regions[PrismManager.DownloadsViewRegionName].NavigationService.Journal.GoBack();
            });
            DeleteCommand = new DelegateCommand<object>((p) =>
            {
                if (p is EntityDownloadItem item)
                {
                    // The ids are read before the item is removed and then sent under
                    // ClearDownloadItem and ClearEpisodeDownloadItem; either may be null.
                    var mid = item.MTDetail?.id;
                    var eid = item.Episode?.id;
                    App.Context.DownloadRemove(item);
                    DownloadingItems.Remove(item);
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MovieDetailViewModel, new Dictionary<string, object> { { "ClearDownloadItem", mid }, { "ClearEpisodeDownloadItem", eid } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailViewModel, new Dictionary<string, object> { { "ClearDownloadItem", mid }, { "ClearEpisodeDownloadItem", eid } }));
                }
                else
                {
                    // With no item given, every listed download is removed and announced one by
                    // one. The collection is cleared only after the loop, because removing from it
                    // while enumerating would throw.
                    foreach (var _item in DownloadingItems)
                    {
                        var _mid = _item.MTDetail?.id;
                        var _eid = _item.Episode?.id;
                        App.Context.DownloadRemove(_item);
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MovieDetailViewModel, new Dictionary<string, object> { { "ClearDownloadItem", _mid }, { "ClearEpisodeDownloadItem", _eid } }));
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailViewModel, new Dictionary<string, object> { { "ClearDownloadItem", _mid }, { "ClearEpisodeDownloadItem", _eid } }));
                    }
                    DownloadingItems.Clear();
                }
            });

            PlaypauseCommand = new DelegateCommand<object>((p) =>
            {
                // Example: a click at 0 ms is accepted and stamps _time, one at 300 ms only shows
                // the tooltip without moving _time, and one at 600 ms is accepted.
                if (DateTime.Now - _time > TimeSpan.FromMilliseconds(500))
                {
                    _time = DateTime.Now;
                    if (p is EntityDownloadItem item)
                    {
                        // Relies on the enum order: statuses below Stopped count as active and get
                        // paused; anything else except Completed is started.
                        if (item.Status < DownloadStatus.Stopped)
                        {
                            item.DownloadPause();
                        }
                        else if (item.Status != DownloadStatus.Completed)
                        {
                            item.DownloadStart();
                        }
                    }
                    else
                    {
                        if (IsPlay)
                        {
                            // Candidates are fixed by ToList before the loop. Each pass re-counts
                            // Running items across the whole download list against DownloadCount.
                            // With DownloadCount 3 and three already running, every candidate is
                            // set to Created instead of being started.
                            var count = App.GlobalVariable.SettingConstant.DownloadCount;
                            foreach (var _item in DownloadingItems.Where(x => x.Status != DownloadStatus.Completed && x.Status != DownloadStatus.Running).ToList())
                            {
                                if (App.Context.DownloadLstGet().Count(x => x.Status == DownloadStatus.Running) < count)
                                {
                                    _item.DownloadStart();
                                    Thread.Sleep(10);
                                }
                                else
                                {
                                    if (_item.Status != DownloadStatus.Created)
                                    {
                                        _item.Status = DownloadStatus.Created;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Bulk pause touches only the items that are still active, meaning
                            // their status is below Stopped.
                            foreach (var _item in DownloadingItems)
                            {
                                if (_item.Status < DownloadStatus.Stopped)
                                {
                                    _item.DownloadPause();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A refused click shows this tooltip and leaves _time unchanged, so repeated
                    // quick clicks keep being refused until 500 ms pass after the last accepted
                    // one.
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        {
                            "Msg", new CodeMsgModel
                            {
                                code=0,
                                msg="Don't click frequently."
                            }
                        }
                    }, null);
                }
            });
        }

        /// <summary>
        /// False means Prism drops this view from the region when navigating away instead of
        /// keeping it alive.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The handler is detached only from the items in the list at this moment.
            foreach (var item in App.Context.DownloadLstGet())
            {
                item.DownloadStatusChanged -= Item_DownloadStatusChanged;
            }

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // IsPlay starts as true whatever the real states are; it is corrected the next time
            // any download's status changes.
            IsPlay = true;
            _isNavigating = true;
            var tmp = App.Context.DownloadLstGet();
            foreach (var _item in tmp)
            {
                _item.DownloadStatusChanged += Item_DownloadStatusChanged;
            }

            // Paused and stopped items are kept; only Completed ones are left out.
            DownloadingItems = new ObservableCollection<EntityDownloadItem>(tmp.Where(x => x.Status != DownloadStatus.Completed));

            // The Loaded priority defers the timer until the view has loaded; the 500 ms delay
            // runs off the UI thread, and its continuation clears the flag back on the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Task.Delay(500).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _isNavigating = false;
                    });
                });
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so itemRemoved already holds its final value when it
        /// is checked after the block.
        /// </summary>
        private void Item_DownloadStatusChanged(EntityDownloadItem downloadItem)
        {
            var itemRemoved = false;
            if (downloadItem.Status == DownloadStatus.Completed)
            {

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (DownloadingItems.Contains(downloadItem))
                    {
                        DownloadingItems.Remove(downloadItem);
                        itemRemoved = true;
                    }
                    
                });
            }
            
            // The page goes back only if this event removed the last item and the post-navigation
            // window has closed.
            if (itemRemoved&& DownloadingItems.Count == 0 && !_isNavigating)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _regionManager.Regions[PrismManager.DownloadsViewRegionName].NavigationService.Journal.GoBack();
                });

            }

            // Example: with one Running item, Any is true and IsPlay becomes false, so the button
            // pauses; when every item is paused, or the list is null, IsPlay is true.
            IsPlay = DownloadingItems?.Any(x => x.Status < DownloadStatus.Stopped) != true;
        }
    }
}
