/*
 * Backs the downloads list, which shows at most one unfinished task first, then finished movies,
 * then one summary entry per series whose episodes are done. The rows are rebuilt from App.Context
 * each time the view is entered and whenever a watched download completes. Click, delete,
 * play/pause, subtitle and open-folder commands act on a row. Rows with Id 0 are handled as series
 * entries, which cover all of a series' downloads. Changes are reported to the player and detail
 * view models through MessageSentEvent.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using HandyControl.Tools;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.ViewModels;

internal class DownloadLstViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IContainerExtension _container;
    private readonly IEventAggregator _eventAggregator;

    private ObservableCollection<EntityDownloadItem> _downloadedItems;

    public ObservableCollection<EntityDownloadItem> DownloadedItems
    {
        get => _downloadedItems;
        set => SetProperty(ref _downloadedItems, value);
    }

    /// <summary>
    /// Time of the last accepted play/pause click; Playpause throttles against it.
    /// </summary>
    private DateTime _time = DateTime.Now;

    public DownloadLstViewModel(IEventAggregator eventAggregator, IDialogService dialog, IContainerExtension container, IRegionManager regionManager)
    {
        _dialog = dialog;
        _container = container;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;

        ListViewItemMouseDownCommand = new DelegateCommand<object>(ListViewItemMouseDown);
        DeleteCommand = new DelegateCommand<object>(Delete);
        OpenFolderCommand = new DelegateCommand<object>(OpenFolder);
        PlaypauseCommand = new DelegateCommand<object>(Playpause);
        SubtitleCommand = new DelegateCommand<object>(Subtitle);
    }

    public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
    public DelegateCommand<object> DeleteCommand { get; set; }
    public DelegateCommand<object> OpenFolderCommand { get; set; }
    public DelegateCommand<object> PlaypauseCommand { get; set; }
    public DelegateCommand<object> SubtitleCommand { get; set; }

    /// <summary>
    /// With KeepAlive false and IsNavigationTarget false, every navigation to the list creates a
    /// fresh view model instead of reusing this one.
    /// </summary>
    public bool KeepAlive => false;

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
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
        // Only items already in the context at this moment are watched; downloads added later do
        // not trigger a refresh here.
        foreach (var item in App.Context.DownloadLstGet())
        {
            item.DownloadStatusChanged += Item_DownloadStatusChanged;
        }

        UIRefresh();
    }

    private void Item_DownloadStatusChanged(EntityDownloadItem downloadItem)
    {
        if (downloadItem.Status == Downloader.DownloadStatus.Completed)
        {
            UIRefresh();
        }
    }

    private void UIRefresh()
    {
        var allTasks = App.Context.DownloadLstGet();

        // A new collection is built from scratch on every refresh, so rows from earlier refreshes
        // are discarded.
        DownloadedItems = [];

        var firstTask = allTasks.FirstOrDefault(x => x.Status != Downloader.DownloadStatus.Completed);

        if (firstTask != null)
        {
            // Rows are added through the dispatcher so the collection changes on the UI thread,
            // even when this runs from a status-change event.
            Application.Current.Dispatcher.Invoke(() => { DownloadedItems.Add(firstTask); });
        }

        var downloadedMovies = allTasks.Where(x => x.Status == Downloader.DownloadStatus.Completed && x.Episode == null).ToList();


        Application.Current.Dispatcher.Invoke(() => { DownloadedItems.AddRange(downloadedMovies); });

        var downloadedTvs = allTasks.Where(x => x.Status == Downloader.DownloadStatus.Completed && x.Episode != null).GroupBy(x => x.MTDetail?.id).ToList();

        downloadedMovies = [];
        foreach (var tv in downloadedTvs)
        {
            // Every item in the group is Completed, so the total is the sum of DisplaySizeBytes,
            // with nulls adding nothing. For example, three episodes of 100, 200 and null bytes
            // give 300 and the label "3 Videos".
            var total = tv.Sum(x => x.Status == Downloader.DownloadStatus.Completed ? x.DisplaySizeBytes : x.DisplaySizeBytes ?? x.QualityItem?.size_bytes);

            var item = new EntityDownloadItem()
            {
                MTDetail = tv.First().MTDetail,
                PathFileInfo = tv.First().FileInfo.Directory.FullName,
                Status = Downloader.DownloadStatus.Completed,
                QualityItem = new QualityItemModel()
                {
                    size = $"{tv.Count()} Videos",
                    size_bytes = total,
                }
            };

            downloadedMovies.Add(item);
        }

        Application.Current.Dispatcher.Invoke(() => { DownloadedItems.AddRange(downloadedMovies); });
    }

    private void ListViewItemMouseDown(object p)
    {
        if (p is not EntityDownloadItem item)
        {
            return;
        }

        // An Id of 0 marks a series entry; clicking it opens the season view with that entry as
        // its value.
        if (item.Id == 0)
        {
            _regionManager.RequestNavigate(PrismManager.DownloadsViewRegionName, PrismManager.DownloadLstSeasonView, new NavigationParameters()
            {
                { "value", item },
            });

            return;
        }

        if (item.Status != Downloader.DownloadStatus.Completed)
        {
            _regionManager.RequestNavigate(PrismManager.DownloadsViewRegionName, PrismManager.DownloadLstTaskView);
            return;
        }

        // Any current playback is closed first. The player window is then created, given the
        // region manager and raised. MediaPlay is sent last, so the new player receives the item.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
        {
            { "Close", null! },
        }));

        var player = PlayerWindowFactory.Create(_container);

        RegionManager.SetRegionManager(player, _regionManager);

        WindowHelper.SetWindowToForeground(player);

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
        {
            { "MediaPlay", item },
        }));
    }

    private void Delete(object p)
    {
        if (p is not EntityDownloadItem item)
        {
            return;
        }

        var id = item.MTDetail?.id;

        DownloadedItems.Remove(item);

        if (item.Id == 0)
        {
            // For a series entry, every stored download with the same series id is removed. When
            // that id is null, only episode downloads that also have no series detail match, so
            // such movies are kept.
            foreach (var downloadItem in App.Context.DownloadLstGet().Where(x => x.MTDetail?.id == id && (id != null || x.Episode != null)).ToList())
            {
                var eid = downloadItem.Episode?.id;

                App.Context.DownloadRemove(downloadItem);

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailViewModel, new Dictionary<string, object>
                {
                    { "ClearDownloadItem", id! },
                    { "ClearEpisodeDownloadItem", eid! },
                }));
            }

            if (item.MTDetail is not null)
            {
                // The series folder is the download path plus the title passed through
                // FilePathSwitch. Deletion errors are swallowed, so the removal from the list
                // still stands.
                var root = Path.Combine(App.GlobalVariable.SettingConstant.DownloadPath, FileHelper.FilePathSwitch(item.MTDetail.title));
                if (Directory.Exists(root))
                {
                    try
                    {
                        FileHelper.DirectoryFileFolderDeleteTraversal(new DirectoryInfo(root));
                    }
                    catch { }
                }
            }

            return;
        }

        var eid2 = item.Episode?.id;

        App.Context.DownloadRemove(item);

        // A single item may be a movie or an episode, so both detail view models are told to clear
        // it.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MovieDetailViewModel, new Dictionary<string, object>
        {
            { "ClearDownloadItem", id! },
            { "ClearEpisodeDownloadItem", eid2! },
        }));

        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailViewModel, new Dictionary<string, object>
        {
            { "ClearDownloadItem", id! },
            { "ClearEpisodeDownloadItem", eid2! },
        }));

        // Deleting the unfinished row empties the top slot. The next unfinished download from the
        // context, if there is one, is inserted at index 0 in its place.
        if (item.Status != Downloader.DownloadStatus.Completed)
        {
            var downloadItem = App.Context.DownloadLstGet().FirstOrDefault(x => x.Status != Downloader.DownloadStatus.Completed);

            if (downloadItem is not null)
            {
                DownloadedItems.Insert(0, downloadItem);
            }
        }
    }

    private void Playpause(object p)
    {
        // A click counts only if more than 500 ms have passed since the last accepted one. The
        // timestamp is updated before the type check, so even a click with no item restarts the
        // window.
        if (DateTime.Now - _time > new TimeSpan(0, 0, 0, 0, 500))
        {
            _time = DateTime.Now;

            if (p is not EntityDownloadItem item)
            {
                return;
            }

            // Statuses ordered before Stopped count as running and get paused. Any later status
            // except Completed restarts the download, and Completed items are left alone.
            if (item.Status < Downloader.DownloadStatus.Stopped)
            {
                item.DownloadPause();
                return;
            }

            if (item.Status != Downloader.DownloadStatus.Completed)
            {
                item.DownloadStart();
            }
        }
        else
        {
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel{ code = 0, msg = "Don't click frequently." } }
            }, null);
        }
    }

    private void Subtitle(object p)
    {
        if (p is not EntityDownloadItem item)
        {
            return;
        }

        _dialog.ShowDialog(PrismManager.DownloadSubtitleView, new DialogParameters
        {
            { "value", item }
        }, null);
    }

    private void OpenFolder(object p)
    {
        if (p is not EntityDownloadItem item)
        {
            return;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = item.Id == 0 ? item.FileInfo.Directory.FullName : item.FileInfo.DirectoryName,
                UseShellExecute = true,
            };

            Process.Start(psi);
        }
        catch { }
    }
}
