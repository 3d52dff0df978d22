/*
 * Shows the completed downloads that share one title, picked by the "value" navigation parameter,
 * and lets the user play, delete, open the folder of, or add subtitles to each one. OnNavigatedTo
 * attaches Item_DownloadStatusChanged to every item in the app's download list and fills
 * EpisodeItems with the completed items whose MTDetail id matches. The handler then appends
 * matching items as they complete, and OnNavigatedFrom detaches it from the list as it stands at
 * that time. KeepAlive and IsNavigationTarget both return false, so each visit gets a fresh
 * instance.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using Prism.Events;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Prism.Regions;
using DalroTia.Resources.Context;
using Prism.Mvvm;
using Prism.Ioc;
using System.Collections.ObjectModel;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using HandyControl.Tools;
using Downloader;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.ViewModels
{
    internal class DownloadLstSeasonViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// The item passed in on navigation; its MTDetail id is the key for both the initial filter
        /// and the status handler.
        /// </summary>
        private EntityDownloadItem _tvItem { get; set; }
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
        public DelegateCommand<object> DeleteCommand { get; set; }
        public DelegateCommand<object> OpenFolderCommand { get; set; }
        public DelegateCommand<object> SubtitleCommand { get; set; }
        private ObservableCollection<EntityDownloadItem> _episodeItems;
        /// <summary>
        /// Replaced as a whole on each navigation; SetProperty raises the change so the bound list
        /// rebinds to the new collection.
        /// </summary>
        public ObservableCollection<EntityDownloadItem> EpisodeItems
        {
            get { return _episodeItems; }
            set { SetProperty(ref _episodeItems, value); }
        }

        public DownloadLstSeasonViewModel(IEventAggregator eventAggregator, IDialogService dialog, IContainerExtension container, IRegionManager regionManager)
        {

            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            ReturnCommand = new DelegateCommand<object>((p) =>
            {
                _regionManager.Regions[PrismManager.DownloadsViewRegionName].NavigationService.Journal.GoBack();
            });

            ListViewItemMouseDownCommand = new DelegateCommand<object>((p) =>
            {
                if (p is EntityDownloadItem item)
                {
                    // Two messages to the player view model bracket the window setup: "Close" goes
                    // out before a new player window is created, and "MediaPlay" with the item
                    // only after that window is in front.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "Close", null } }));
                    var playerWindow = PlayerWindowFactory.Create(_container);
                    //同步regionManager_REGION最近导航
                    RegionManager.SetRegionManager(playerWindow, _regionManager);
                    WindowHelper.SetWindowToForeground(playerWindow);
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "MediaPlay", item } }));
                }
            });
            DeleteCommand = new DelegateCommand<object>((p) =>
            {
                if (p is EntityDownloadItem item)
                {
                    // The item leaves the app's store first, then this page's list; once the last
                    // episode is gone the page goes back, since it would be empty.
                    App.Context.DownloadRemove(item);
                    EpisodeItems.Remove(item);
                    if (EpisodeItems.Count == 0)
                    {
                        _regionManager.Regions[PrismManager.DownloadsViewRegionName].NavigationService.Journal.GoBack();
                    }
                }
            });

            OpenFolderCommand = new DelegateCommand<object>((p) =>
            {
                if (p is EntityDownloadItem item)
                {
                    // UseShellExecute makes the shell open the file's directory instead of trying
                    // to run it as a program.
                    var psi = new ProcessStartInfo
                    {
                        FileName = Path.Combine(item.FileInfo.DirectoryName),
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            });

            SubtitleCommand = new DelegateCommand<object>((p) =>
            {
                if (p is EntityDownloadItem item)
                {
                    // The item travels under the "value" key; the callback is null, so whatever
                    // the dialog returns is ignored.
                    _dialog.ShowDialog(PrismManager.DownloadSubtitleView, new DialogParameters { { "value", item } }, null);
                }
            });

        }

        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {

            // Returning false stops Prism from reusing an existing instance, so each visit builds
            // a new view model.
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            foreach (var item in App.Context.DownloadLstGet())
            {
                item.DownloadStatusChanged -= Item_DownloadStatusChanged;
            }

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Any argument that is not an EntityDownloadItem leaves EpisodeItems unset and
            // attaches no handlers.
            var arg = navigationContext.Parameters.GetValue<object>("value");
            if (arg is EntityDownloadItem item)
            {
                _tvItem = item;
                var tmp = App.Context.DownloadLstGet();
                foreach (var _item in tmp)
                {
                    // Every download is watched, not only this title's, so an episode that
                    // finishes while the page is open can still be added.
                    _item.DownloadStatusChanged += Item_DownloadStatusChanged;
                }

                // Example: if _tvItem has MTDetail id 42, a Completed item with id 42 is listed,
                // while a Running one with id 42 waits until the handler sees it complete.
                EpisodeItems = new ObservableCollection<EntityDownloadItem>( tmp.Where(x => x.MTDetail?.id == _tvItem?.MTDetail?.id && x.Status == DownloadStatus.Completed));
                
            }
            
        }

        /// <summary>
        /// Status changes can arrive off the UI thread, so the add is marshalled through
        /// Dispatcher.Invoke; the bound ObservableCollection must change on its own thread.
        /// </summary>
        private void Item_DownloadStatusChanged(EntityDownloadItem downloadItem)
        {
            if (downloadItem.Status== DownloadStatus.Completed)
            {
                if (downloadItem.MTDetail?.id == _tvItem?.MTDetail?.id)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        EpisodeItems.Add(downloadItem);
                    });
                }
            }
        }
    }
}
