/*
 * Runs download speed tests over a list of network lines fetched from the server, plots each test
 * as a live chart, and saves the selected line when the dialog closes. OnDialogOpened loads the
 * list through a loading dialog, selects the saved line or the first one, and queues the "our"
 * items followed by the "third" items. At most three queued tests run at once. Each finishing test
 * frees its slot and launches the next pending item. Each test builds a downloader whose start
 * event starts a sampling loop; the loop updates status, speed and chart on the UI thread.
 * Thread-pool tasks share the active-item set under a lock, and _autoChainSpeedTests decides
 * whether freed slots start more tests.
 */
using LiveCharts;
using LiveCharts.Wpf;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using System;
using System.Collections.Generic;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using Downloader;
using System.Threading.Tasks;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class SpeedTestViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Limits only the auto-chained queue; tests started by hand through SpeedTestCommand never
        /// enter _activeSpeedTestItems and are not counted.
        /// </summary>
        private const int MaxConcurrentSpeedTests = 3;

        private readonly IDialogService _dialog;
        /// <summary>
        /// Guards _activeSpeedTestItems and the advance of _nextPendingTestIndex, which completion
        /// tasks on pool threads and the UI thread both reach.
        /// </summary>
        private readonly object _speedTestChainLock = new object();
        /// <summary>
        /// A set, so a second release of the same item finds nothing to remove and does not start
        /// another test; both the failure handler and the sampling loop's completion can release
        /// one item.
        /// </summary>
        private readonly HashSet<TestNetworkItem> _activeSpeedTestItems = new HashSet<TestNetworkItem>();
        /// <summary>
        /// While false, TryStartPendingSpeedTests returns at once, so finishing tests start nothing
        /// new; a manual test or closing the dialog clears it.
        /// </summary>
        private bool _autoChainSpeedTests;
        private List<TestNetworkItem> _allTestItems;
        /// <summary>
        /// Position in _allTestItems of the next item to consider; every earlier item was either
        /// launched or skipped and is never looked at again.
        /// </summary>
        private int _nextPendingTestIndex;

        private TestNetworkModel _test_network;

        private IpInfoModel _ip_Info;
        public TestNetworkModel Test_network
        {
            get => _test_network;
            set => SetProperty(ref _test_network, value);
        }

        public IpInfoModel Ip_Info
        {
            get => _ip_Info;
            set => SetProperty(ref _ip_Info, value);
        }

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public SpeedTestViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            // Returns OK when the selected line has the same id as the saved server and Cancel
            // otherwise; the selected line itself is written to settings later, in OnDialogClosed.
            CloseCommand = new DelegateCommand(() =>
            {
                //最佳线路
                var bestItem = Test_network?.our.FirstOrDefault(x => x.IsSelected)?.id;

                //用户设置线路
                var userSelectedItem = App.GlobalVariable.SettingConstant.Server.id;

                //如果用户使用的是用户设置线路
                if (userSelectedItem == bestItem)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
                else
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }

            });

            // Does nothing when no user is logged in.
            FeedBackCommand = new DelegateCommand<object>(p =>
            {
                //如果登录状态
                if (App.GlobalVariable.UserInfo is not null)
                {
                    BrowserAuthHelper.OpenAuthenticated(_dialog,
                      "https://www.streaming-portal.example/index/order/index"
                    );
                }
            });

            SpeedTestCommand = new DelegateCommand<object>(p =>
            {
                if (p is TestNetworkItem i)
                {
                    // Clicking a running item stops it on the thread pool so the UI thread is not
                    // held by Stop; chaining is switched off first, so the slot this frees starts
                    // nothing else.
                    if (i.Status == DownloadStatus.Running)
                    {
                        _autoChainSpeedTests = false;
                        Task.Run(() => i.Downloader?.Stop());
                        return;
                    }

                    // An item whose status is ordered after Running is retested with a new empty
                    // chart; SpeedTest runs here on the calling thread and outside the slot set.
                    // Items not yet started are ignored.
                    if (i.Status > DownloadStatus.Running)
                    {
                        _autoChainSpeedTests = false;
                        i.SeriesCollection = CreateSeriesCollection();
                        SpeedTest(i);
                    }
                }
            });
        }

        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<object> FeedBackCommand { get;  set; }
        public DelegateCommand<object> SpeedTestCommand { get;  set; }

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Chain state is cleared before the downloaders are stopped, so slot releases caused by
        /// stopping cannot start queued tests.
        /// </summary>
        public void OnDialogClosed()
        {
            _autoChainSpeedTests = false;
            _allTestItems = null;
            _nextPendingTestIndex = 0;
            lock (_speedTestChainLock)
                _activeSpeedTestItems.Clear();

            if (Test_network is not null)
            {
                // The selected line becomes the saved server, and the whole settings object is
                // serialized to JSON and stored under "SettingConstant".
                App.GlobalVariable.SettingConstant.Server = Test_network.our.First(x => x.IsSelected);
                App.Context.RecordAdd(new EntityRecordItem
                {
                    Property = "SettingConstant",
                    Value = JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant)
                });

                //停止所有任务
                Task.Run(() =>
                {
                    // "our" downloaders are stopped only while running, while every "third"
                    // downloader gets Stop whatever its status; both loops run off the UI thread.
                    foreach (var item in Test_network.our)
                    {
                        if (item.Downloader is not null)
                        {
                            if (item.Downloader.Status == DownloadStatus.Running)
                            {
                                item.Downloader.Stop();
                            }
                        }
                    }

                    foreach (var item in Test_network.third)
                    {
                        if (item.Downloader is not null)
                        {
                            item.Downloader.Stop();
                        }
                    }
                });
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {

            // The loading dialog runs the request task; on a Yes result its "request" string is
            // parsed, and a null parse result leaves the dialog empty.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Test_network_url_v2Async() } }, async args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    var data = IFHandle.Analyze<TestNetworkModel>(args.Parameters.GetValue<string>("request"), out var Msg);
                    if (data is not null)
                    {
                        Test_network = data;

                        //设置当前选择的节点
                        var current = Test_network.our.FirstOrDefault(x => x.id == App.GlobalVariable.SettingConstant.Server.id);
                        // Falls back to the first line when the saved server id is not in the
                        // list.
                        if (current is not null)
                            current.IsSelected = true;
                        else
                            Test_network.our.First().IsSelected = true;


                        //图表初始化
                        foreach (var item in Test_network.our)
                        {
                            item.SeriesCollection = CreateSeriesCollection();
                        }
                        foreach (var item in Test_network.third)
                        {
                            item.SeriesCollection = CreateSeriesCollection();
                        }

                        // "our" items come first, so they take the first slots; with four "our"
                        // and two "third" items, three "our" tests start and each completion pulls
                        // in the next item in this order.
                        _allTestItems = Test_network.our.Concat(Test_network.third).ToList();
                        _nextPendingTestIndex = 0;
                        lock (_speedTestChainLock)
                            _activeSpeedTestItems.Clear();
                        _autoChainSpeedTests = true;
                        TryStartPendingSpeedTests();

                        // The IP info is requested only after the tests are launched, so waiting
                        // for it does not delay them.
                        var info = IFHandle.Analyze<IpInfoModel>(await MbpInterface.Ip_infoAsync(), out var Msg1);
                        if (info is not null)
                        {
                            Ip_Info = info;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Each call builds a separate collection, so every item appends to its own series; the
        /// single 0 value makes each line start from zero.
        /// </summary>
        private static SeriesCollection CreateSeriesCollection()
        {
            return new SeriesCollection
            {
                new LineSeries
                {
                    Values = new ChartValues<long> { 0 }, // 线的数值
                    LineSmoothness = 6, // 线条平滑度
                    PointGeometrySize = 0, // 不显示点
                    Stroke = new SolidColorBrush(Color.FromRgb(87, 213, 249)), // 线条颜色
                    Fill = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 1),
                        EndPoint = new Point(0, 0), // 上面结束
                        GradientStops = new GradientStopCollection
                    {
                        new GradientStop { Offset = 1, Color = Color.FromRgb(87, 213, 249) },
                        new GradientStop { Offset = 0, Color = Color.FromRgb(173, 231, 248) }
                    }
                    } // 背景渐变
                }
            };
        }

        /// <summary>
        /// Candidates are picked under the lock but launched after it on the thread pool. Items
        /// whose status is Running or later are skipped for good. For example, with one active test
        /// and the index at 2 of 6, items 2 and 3 are taken if not yet started, which fills the
        /// three slots.
        /// </summary>
        private void TryStartPendingSpeedTests()
        {
            if (Test_network is null || !_autoChainSpeedTests || _allTestItems is null) return;

            var toLaunch = new List<TestNetworkItem>();
            lock (_speedTestChainLock)
            {
                while (_activeSpeedTestItems.Count < MaxConcurrentSpeedTests && _nextPendingTestIndex < _allTestItems.Count)
                {
                    var candidate = _allTestItems[_nextPendingTestIndex++];
                    if (candidate.Status >= DownloadStatus.Running)
                        continue;
                    _activeSpeedTestItems.Add(candidate);
                    toLaunch.Add(candidate);
                }
            }

            foreach (var item in toLaunch)
                Task.Run(() => SpeedTest(item));
        }

        /// <summary>
        /// Only a successful removal starts more tests, and TryStartPendingSpeedTests is called
        /// after the lock is left.
        /// </summary>
        private void ReleaseSpeedTestSlot(TestNetworkItem item)
        {
            var shouldContinue = false;
            lock (_speedTestChainLock)
            {
                if (_activeSpeedTestItems.Remove(item))
                    shouldContinue = true;
            }
            if (shouldContinue)
                TryStartPendingSpeedTests();
        }

        /// <summary>
        /// Creates the target folder for item.path, marks the item Running on the UI thread when a
        /// dispatcher exists, then starts the download without awaiting it; the handlers capture
        /// the item so each event updates its own row.
        /// </summary>
        private void SpeedTest(TestNetworkItem item)
        {
            string fileFullName = item.path;
            Directory.CreateDirectory(Path.GetDirectoryName(fileFullName));
            FileInfo fileInfo = new FileInfo(fileFullName);

            if (Application.Current?.Dispatcher is not null)
            {
                Application.Current?.Dispatcher.Invoke(() => item.Status = DownloadStatus.Running);
            }
            else
            {
                item.Status = DownloadStatus.Running;
            }

            item.Downloader = DownloadBuilder.New()
                .WithUrl(item.m_url)
                .WithDirectory(fileInfo.Directory.FullName)
                .WithFileName(fileInfo.Name)
                .Build();
            item.Downloader.DownloadStarted += (_, e) => Downloader_DownloadStarted(item, e);
            item.Downloader.DownloadFileCompleted += (_, e) => Downloader_DownloadFileCompleted(item, e);
            item.Downloader.StartAsync();

        }

        /// <summary>
        /// Samples the running download on the thread pool: up to 50 counted samples about 100 ms
        /// apart, so roughly five seconds of measurement, ending early once the status moves past
        /// Running.
        /// </summary>
        private void Downloader_DownloadStarted(TestNetworkItem item, DownloadStartedEventArgs e)
        {
            var seriesView = (item.SeriesCollection.FirstOrDefault());
            if (seriesView is not LineSeries series) return;

            Task.Run(async () =>
            {
                try
                {
                    for (var i = 0; i < 50; i++)
                    {
                        //更新最新状态
                        var status = item.Downloader?.Status ?? DownloadStatus.None;
                        await UpdateOnUiThreadAsync(() => item.Status = status);

                        //如果结束就不再进行统计
                        if (status > DownloadStatus.Running) break;

                        //获取速度
                        if (item.Downloader?.DownloadedFileSize == 0)
                        {
                            await Task.Delay(100);
                            // Samples where no bytes have arrived yet do not count: i is stepped
                            // back, so the loop keeps waiting until data flows or the status ends.
                            i--;
                            continue;
                        }

                        await Task.Delay(100);
                        // Average speed is bytes downloaded divided by counted time, (i + 1) × 0.1
                        // s; for example, 600000 bytes at i = 2 gives 600000 / 0.3 = 2000000 bytes
                        // per second.
                        long speed = (long)(item.Downloader.DownloadedFileSize / ((i + 1) * 0.1));

                        await UpdateOnUiThreadAsync(() =>
                        {
                            item.Speed = speed;
                            series.Values.Add(speed);
                        });
                    }
                }
                finally
                {
                    // The finally block makes sure the item is marked done and its slot released
                    // even when the loop breaks early or throws.
                    await CompleteSpeedMeasurementAsync(item);
                }
            });
        }

        /// <summary>
        /// Marks the item Stopped whatever the download's own outcome, frees its slot so the next
        /// test can start, then stops a still-running downloader in the background. The wait for
        /// Stop is capped at 3 seconds, and any error from Stop is swallowed.
        /// </summary>
        private async Task CompleteSpeedMeasurementAsync(TestNetworkItem item)
        {
            await UpdateOnUiThreadAsync(() => item.Status = DownloadStatus.Stopped);
            ReleaseSpeedTestSlot(item);

            var downloader = item.Downloader;
            if (downloader is null) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    if (downloader.Status == DownloadStatus.Running)
                    {
                        await Task.WhenAny(
                            Task.Run(() => downloader.Stop()),
                            Task.Delay(3000));
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// With a dispatcher the action is queued to the UI thread, and the returned task ends once
        /// it has run; without a dispatcher the action runs inline.
        /// </summary>
        private static Task UpdateOnUiThreadAsync(Action action)
        {
            if (Application.Current?.Dispatcher is not null)
                return Application.Current.Dispatcher.InvokeAsync(action).Task;

            action();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the downloader's final status to the item, with None shown as Stopped. Only a
        /// Failed download releases the slot here; other outcomes are released by the sampling
        /// loop's completion, and the set keeps a double release from chaining twice.
        /// </summary>
        private void Downloader_DownloadFileCompleted(TestNetworkItem item, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (item.Downloader is null) return;

            var status = item.Downloader.Status;
            if (status == DownloadStatus.None)
                status = DownloadStatus.Stopped;

            if (Application.Current?.Dispatcher is not null)
            {
                Application.Current?.Dispatcher.BeginInvoke(() => item.Status = status);
            }
            else
            {
                item.Status = status;
            }

            if (status == DownloadStatus.Failed)
            {
                ReleaseSpeedTestSlot(item);
            }
        }


    }
}
