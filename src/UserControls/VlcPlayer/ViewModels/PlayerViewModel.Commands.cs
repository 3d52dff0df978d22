/*
 * Wires up the player's commands in the constructor. It stores the injected services and
 * subscribes to MessageSentEvent messages keyed to PlayerViewModel. It then builds
 * DelegateCommands for window state, mouse gestures, playback buttons, the context menu, tip
 * banners and episode actions. Most commands do not drive a player directly: they publish
 * dictionaries through WindowPublish or WindowViewModelPublish, with keys that name the action and
 * its arguments. The commands share state: MediaPlayerSwitch, VideoInfo, MTDetail, Episode,
 * EpisodeTitle and the checked flags of the menu tree. Switching engines pauses the old engine,
 * saves the position, runs LoadingView, force-closes the old window and opens a new one that gets
 * a MediaPlay message with the resume seconds.
 */
using LibVLCSharp.Shared;
using Microsoft.EntityFrameworkCore;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCMedia = LibVLCSharp.Shared.Media;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// Reset to DateTime.Now on every mouse move handled by WindowMouseEventCommand, so it
        /// holds the time of the last pointer activity over the player.
        /// </summary>
        private DateTime operationTime = DateTime.Now;
        private DateTime? operationTimeOneMinute = DateTime.Now;
        private DateTime _lastProgressSaveTime = DateTime.Now;
        private DateTime _lastTimeChangedUpdate = DateTime.MinValue;
        private double _lastSubtitleUpdateTime = -1d;
        private List<AudioInfoModel> _mpvBuiltinAudioTracks = new List<AudioInfoModel>();
        /// <summary>
        /// Holds the speed string last chosen from the Speed menu, for example "1.5" after
        /// "Faster(fine)". It starts at "1" for normal speed.
        /// </summary>
        private string _playbackRate = "1";
        /// <summary>
        /// Interval and Elapsed handler are set on "Loaded". The handler is detached on "Unloaded"
        /// or when a Hoppy tip is dismissed with ❌. Any Hoppy tip action disables the timer, and
        /// nothing in this constructor enables it.
        /// </summary>
        private readonly System.Timers.Timer BufferingTimer = new System.Timers.Timer();

        /// <summary>
        /// The engine argument becomes Engine, the value the engine-switch menu compares against to
        /// decide whether a switch is needed.
        /// </summary>
        public PlayerViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog,
            PlayerEngine engine)
        {
            #region 初始化

            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            Engine = engine;

            // Prism's Subscribe with a filter: only messages whose Key equals
            // PrismManager.PlayerViewModel reach OnMessageReceived, and the handler runs on the
            // publisher's thread. The false argument means the subscription does not keep this
            // view model alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                (msg) => msg.Key.Equals(PrismManager.PlayerViewModel));

            #endregion



            // Handles view lifecycle and window-button strings ("Loaded", "Unloaded", "Mini",
            // "Max", "Full", "Close"). Any other parameter, or a non-string one, is ignored.
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                if (p is string str)
                {
                    if (str == "Loaded")
                    {
                        // The constructor has already subscribed, so this check stops a second
                        // subscription. After an "Unloaded" or "Close" has unsubscribed, the next
                        // "Loaded" restores it.
                        if (!_eventAggregator.GetEvent<MessageSentEvent>().Contains(OnMessageReceived))
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                                (msg) => msg.Key.Equals(PrismManager.PlayerViewModel));
                        }

                        // 10000 ms is a 10-second interval. The handler is attached on each
                        // "Loaded" and detached on "Unloaded", so the two must stay paired.
                        BufferingTimer.Interval = 10000;
                        BufferingTimer.Elapsed += BufferingTimer_Elapsed;
                        // Tells PlayerView to handle its "SliderProgress" entry; the value is
                        // null, so the key alone is the signal.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>() { { "SliderProgress", null } }));
                    }
                    else if (str == "Unloaded")
                    {
                        // Quality hot-swap side effects are aborted first, so nothing from a
                        // pending quality change runs after the view is gone.
                        AbortQualityHotSwap();
                        BufferingTimer.Enabled = false;
                        BufferingTimer.Elapsed -= BufferingTimer_Elapsed;
                        // The "Unloaded" notice to PlayerView is sent inside the same check as the
                        // unsubscribe. It therefore goes out only while this instance is still
                        // subscribed.
                        if (_eventAggregator.GetEvent<MessageSentEvent>().Contains(OnMessageReceived))
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>() { { "Unloaded", null } }));
                        }

                        // Position and length are read here on the calling thread, before the
                        // background task, and truncated to whole seconds (125.9 s becomes 125).
                        var seconds = (int)MediaPlayerSwitch.MediaTime.TotalSeconds;
                        var lengthSeconds = (int)MediaPlayerSwitch.MediaLength.TotalSeconds;
                        // With the IsOld setting on, the browser view is told to reload when the
                        // player unloads.
                        if (App.GlobalVariable.SettingConstant.IsOld)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserView, new Dictionary<string, object>() { { "Reload", null } }));
                        }
                        // Updates the locally stored download list. A movie entry stores the
                        // seconds on its MTDetail. Otherwise the entry whose Episode id matches
                        // the current Episode gets the seconds in its play_progress, which is
                        // created when missing.
                        var lst = App.Context.DownloadLstGet();
                        var item = lst.FirstOrDefault(x => x.MTDetail.id == MTDetail.id);
                        if (item != null)
                        {
                            if (item.MTDetail.box_type == (int)BoxType.Movie)
                            {
                                item.MTDetail.seconds = seconds;
                                App.Context.ContextSave();
                            }
                            else if (lst.FirstOrDefault(x => x.Episode?.id == Episode?.id) is var ep && ep != null)
                            {
                                if (ep.Episode != null)
                                {
                                    if (ep.Episode.play_progress == null)
                                    {
                                        ep.Episode.play_progress = new Play_progress();
                                    }
                                    ep.Episode.play_progress.seconds = seconds;
                                    App.Context.ContextSave();
                                }
                            }
                        }

                        // 退出时记录观看进度
                        Task.Run(() =>
                        {
                            // Nothing is reported when the position is 0 or private mode is on.
                            if (seconds > 0 && !App.GlobalVariable.SettingConstant.IsPrivate)
                            {
                                // fid falls back to 0 when there is no VideoInfo. Season and
                                // episode also fall back to 0 for movies.
                                int fid = VideoInfo?.fid ?? 0;
                                int over = 0;
                                // 如果视频播放已到末尾，提交已完结代码1，在剧集情况下触发小红点
                                if (lengthSeconds > 0 && (seconds + 180) > lengthSeconds)
                                {
                                    over = 1;
                                }
                                var season = Episode?.season ?? 0;
                                var episode = Episode?.episode ?? 0;
                                // Both progress requests run in parallel. ContinueWith is given no
                                // options, so the refresh messages are published whether the
                                // requests succeed or fail.
                                Task.WhenAll(
                                    MbpInterface.MovieTV_playAsync(MTDetail.box_type, MTDetail.id, fid, seconds, season: season, episode: episode),
                                    MbpInterface.MovieTV_play_progressAsync(MTDetail.box_type, MTDetail.id, fid, seconds, over: over, season: season, episode: episode)
                                    ).ContinueWith(t =>
                                    {
                                        // 详情页刷新
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.TVDetailViewModel, new Dictionary<string, object>() { { "Refresh", Episode } }));
                                        // Only the TV detail view model gets the Episode as its
                                        // Refresh value; the other three get null.
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MovieDetailViewModel, new Dictionary<string, object>() { { "Refresh", null } }));
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryWaitingViewModel, new Dictionary<string, object>() { { "Refresh", null } }));
                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FeaturedLstViewModel, new Dictionary<string, object>() { { "Refresh", null } }));
                                    });
                            }
                            // For VIP users the device is removed from the family playing list.
                            // This sits outside the seconds/private check, so it runs even when no
                            // progress was reported, and its task is not awaited.
                            if (App.GlobalVariable.UserInfo?.isvip == 1)
                            {
                                MbpInterface.Family_playing_device_deleteAsync(master_uid: App.GlobalVariable.UserInfo.master_uid, device_udid: App.GlobalVariable.Device.open_udid, device_model: App.GlobalVariable.Device.device_model, device_name: App.GlobalVariable.Device.device_name);
                            }
                        });
                    }
                    else if (str == "Mini")
                    {
                        // Minimizes and passes the new state to the window under the "WindowState"
                        // key.
                        this.MediaPlayerSwitch.WindowState = WindowState.Minimized;
                        WindowPublish(new Dictionary<string, object>() { { "WindowState", this.MediaPlayerSwitch.WindowState } });
                    }
                    else if (str == "Max")
                    {
                        // Toggles Normal to Maximized. Any other state, Minimized included, goes
                        // to Normal. "Max" and "Full" share this toggle and differ only in the key
                        // published ("PrimaryScreenWidth" versus "TrackWidth").
                        this.MediaPlayerSwitch.WindowState = this.MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                        WindowPublish(new Dictionary<string, object>() { { "PrimaryScreenWidth", this.MediaPlayerSwitch.WindowState } });
                    }
                    else if (str == "Full")
                    {
                        this.MediaPlayerSwitch.WindowState = this.MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                        WindowPublish(new Dictionary<string, object>() { { "TrackWidth", this.MediaPlayerSwitch.WindowState } });
                    }
                    else if (str == "Close")
                    {
                        // 强杀优先于同流时序：进入 Abort 状态，清除所有换画质副作用
                        AbortQualityHotSwap();
                        // Any exception from unsubscribing is swallowed so that ForceClose is
                        // still published.
                        try { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); } catch { }
                        WindowPublish(new Dictionary<string, object>() { { "ForceClose", null } });
                    }
                }
            });

            // Captured by the mouse command's closure and shared by all its invocations. It holds
            // the press position, the press time (PreTime) and the time of the last double-click
            // (CurTime).
            var point = new PointTime();
            // The lambda is async because of the click delay below, so Prism invokes it as
            // fire-and-forget.
            WindowMouseEventCommand = new DelegateCommand<object>(async (p) =>
            {
                if (p is MouseButtonEventArgs pMouse)
                {
                    // Only sources that are FrameworkElements are handled, since PointToScreen is
                    // needed to compare positions.
                    if (pMouse.Source is FrameworkElement e)
                    {
                        if (pMouse.RoutedEvent.Name.Equals("MouseLeftButtonDown"))
                        {
                            // Screen coordinates are stored so the release position can be
                            // compared even if the window moved.
                            point.Point = e.PointToScreen(Mouse.GetPosition(e));
                            point.PreTime = DateTime.Now;
                            // A double-click toggles maximize and stamps CurTime after PreTime.
                            // The pending single-click check then finds CurTime not earlier than
                            // PreTime and skips the pause.
                            if (pMouse.ClickCount == 2)
                            {
                                this.MediaPlayerSwitch.WindowState = this.MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                                WindowPublish(new Dictionary<string, object>() { { "TrackWidth", this.MediaPlayerSwitch.WindowState } });
                                point.CurTime = DateTime.Now;
                            }
                        }
                        else if (pMouse.RoutedEvent.Name.Equals("PreviewMouseLeftButtonUp"))
                        {
                            var currentPoint = e.PointToScreen(Mouse.GetPosition(e));
                            // async避免阻塞界面
                            if (Math.Abs(currentPoint.X - point.Point.X) < 4 && Math.Abs(currentPoint.Y - point.Point.Y) < 4)
                            {
                                // Waits 200 ms so that a second press can arrive. If no
                                // double-click stamped CurTime since the last press, the click
                                // toggles pause and refocuses the window. A second click that
                                // comes more than 200 ms after the first release lets the first
                                // click pause.
                                await Task.Delay(200);
                                if (DateTime.Compare(point.CurTime, point.PreTime) < 0)
                                {
                                    WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Pause" } });
                                    WindowPublish(new Dictionary<string, object>() { { "Focus", null } });
                                }
                            }
                        }
                    }
                }
                else if (p is MouseEventArgs pMouseMove)
                {
                    operationTime = DateTime.Now;
                    // Any mouse movement brings back a cursor hidden with Cursors.None.
                    if (Mouse.OverrideCursor == Cursors.None)
                    {
                        Mouse.OverrideCursor = null;
                    }
                    // Moving the mouse leaves focus mode, and the subtitle view model is told the
                    // new flag.
                    if (this.MediaPlayerSwitch.IsFocusMode)
                    {
                        this.MediaPlayerSwitch.IsFocusMode = false;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>() { { "IsFocusMode", this.MediaPlayerSwitch.IsFocusMode } }));
                    }
                    // Moving with the left button held asks the window to DragMove.
                    if (pMouseMove.LeftButton == MouseButtonState.Pressed)
                    {
                        WindowPublish(new Dictionary<string, object>() { { "DragMove", null } });
                    }
                }
            });

            // Turns playback button strings into messages through WindowViewModelPublish. Unknown
            // strings and non-string parameters do nothing.
            MediaPlayerOperationCommand = new DelegateCommand<object>((p) =>
            {
                if (p is string)
                {
                    switch (p)
                    {
                        case "PlayPause":
                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Pause" } });
                            break;
                        case "Forward":
                            // The seek direction is carried by the presence of a "Forward" or
                            // "Backward" key with a null value, not by a value.
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Time" }, { "Forward", null } });
                            break;
                        case "Backward":
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Time" }, { "Backward", null } });
                            break;
                        case "TimeChanged":
                            // Progress is scaled by 0.01, so a slider value of 37.5 is sent as the
                            // fraction 0.375.
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Time" }, { "Percent", this.MediaPlayerSwitch.Progress * 0.01 } });
                            break;
                        case "Mute":
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Mute" } });
                            break;
                        case "VolumeChanged":
                            // Volume is truncated to an int both for the player and for the
                            // "Volume" record saved through App.Context.RecordAdd.
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Volume" }, { "Volume", (int)this.MediaPlayerSwitch.Volume } });
                            App.Context.RecordAdd(new EntityRecordItem() { Property = "Volume", Value = $"{(int)this.MediaPlayerSwitch.Volume}" });
                            break;
                        case "Reload": // 重载，内存泄漏时可使用
                            // Clears the error flag and shows buffering, then restarts the same
                            // source at the current position. The URI is the m3u8_url for HLS
                            // items and path otherwise, and is null when VideoInfo is null.
                            this.MediaPlayerSwitch.IsError = false;
                            this.MediaPlayerSwitch.IsBuffering = true;
                            var reloadUri = VideoInfo?.isHLS == true ? VideoInfo?.m3u8_url : VideoInfo?.path;
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Play" }, { "Uri", reloadUri }, { "seconds", this.MediaPlayerSwitch.MediaTime.TotalSeconds } });
                            break;
                        case "Replay":
                            // Clears the end flag and restarts the current source from 0.0
                            // seconds.
                            this.MediaPlayerSwitch.IsEnd = false;
                            this.MediaPlayerSwitch.IsBuffering = true;
                            var replayUri = VideoInfo?.isHLS == true ? VideoInfo?.m3u8_url : VideoInfo?.path;
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Play" }, { "Uri", replayUri }, { "seconds", 0.0 } });
                            break;
                    }
                }
            });

            #region 右击菜单命令

            // Dispatches on the menu item's Header text. Branches are tested in order, so the
            // substring checks for "Play"/"Pause" and "Full Screen" win over any later exact
            // match.
            ContextMenuItemCommand = new DelegateCommand<object>((p) =>
            {
                if (p is MenuItemModel t)
                {
                    var item = t.Header;
                    if (item is not null)
                    {
                        if (item.Contains("Play") || item.Contains("Pause"))
                        {
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Pause" } });
                        }
                        else if (item.Equals("Slower") ||
                            item.Equals("Slower(fine)") ||
                            item.Equals("Normal Speed") ||
                            item.Equals("Faster(fine)") ||
                            item.Equals("Faster") ||
                            false)
                        {
                            // Maps speed headers to rate strings. The fallback "1" cannot be
                            // reached because the branch condition admits only these five headers.
                            string rate = item switch
                            {
                                "Slower" => "0.5",
                                "Slower(fine)" => "0.75",
                                "Normal Speed" => "1",
                                "Faster(fine)" => "1.5",
                                "Faster" => "2",
                                _ => "1"
                            };
                            var replayUri = VideoInfo?.isHLS == true ? VideoInfo?.m3u8_url : VideoInfo?.path;
                            _playbackRate = rate;
                            // Changing speed restarts the current URI at the current position with
                            // the new rate.
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Play" }, { "Uri", replayUri }, { "seconds", this.MediaPlayerSwitch.MediaTime.TotalSeconds }, { "rate", rate } });
                            t.IsChecked = true;
                            // First() requires a top-level "Speed" entry in the menu tree. Inside
                            // it, any other checked item is unchecked so only one speed shows as
                            // selected.
                            var previous = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Speed") == true).MenuSelection?.FirstOrDefault(x => x.Header?.Equals(item) == false && x.IsChecked == true);
                            if (previous != null)
                            {
                                previous.IsChecked = false;
                            }
                        }
                        else if (item.Equals("Always on top"))
                        {
                            // Toggles topmost from the item's current check state and flips the
                            // check to match.
                            if (t.IsChecked == true)
                            {
                                WindowPublish(new Dictionary<string, object>() { { "Topmost", false } });
                                t.IsChecked = false;
                            }
                            else
                            {
                                WindowPublish(new Dictionary<string, object>() { { "Topmost", true } });
                                t.IsChecked = true;
                            }
                        }
                        else if (item.Contains("Full Screen"))
                        {
                            this.MediaPlayerSwitch.WindowState = this.MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object>() { { "TrackWidth", this.MediaPlayerSwitch.WindowState } });
                        }
                        else if (item.Equals("Maximize") || item.Equals("Normal"))
                        {
                            this.MediaPlayerSwitch.WindowState = this.MediaPlayerSwitch.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
                            WindowPublish(new Dictionary<string, object>() { { "PrimaryScreenWidth", this.MediaPlayerSwitch.WindowState } });
                        }
                        else if (item.Equals("Brightness"))
                        {
                            // Opens the brightness dialog with the current value; the callback
                            // does nothing.
                            _dialog.ShowDialog(PrismManager.PlayerBrightnessView, new DialogParameters() { { "value", this.MediaPlayerSwitch.Brightness } }, (args) => { });
                        }
                        else if (item.Equals("Default") ||
                            item.Equals("4:3") ||
                            item.Equals("16:9") ||
                            item.Equals("16:10") ||
                            item.Equals("21:9") ||
                            false)
                        {
                            // The same headers appear under both Video > Aspect Ratio and Video >
                            // Crop. If the clicked item belongs to the Aspect Ratio list it sets
                            // the aspect ratio; otherwise it sets crop geometry. In both cases
                            // "Default" is sent as an empty string.
                            if (MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") == true).MenuSelection?.First(x => x.Header?.Equals("Aspect Ratio") == true).MenuSelection?.Contains(t) == true)
                            {
                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "AspectRatio" }, { "AspectRatio", item.Equals("Default") ? string.Empty : item } });
                                t.IsChecked = true;
                                // Unchecks the previously checked sibling in the Aspect Ratio
                                // list, keeping one selection.
                                var previous = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") == true).MenuSelection?.First(x => x.Header?.Equals("Aspect Ratio") == true).MenuSelection?.FirstOrDefault(x => x.Header?.Equals(item) == false && x.IsChecked == true);
                                if (previous != null)
                                {
                                    previous.IsChecked = false;
                                }
                            }
                            else
                            {
                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "CropGeometry" }, { "CropGeometry", item.Equals("Default") ? string.Empty : item } });
                                t.IsChecked = true;
                                // Same single-selection rule for the Crop list.
                                var previous = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Video") == true).MenuSelection?.First(x => x.Header?.Equals("Crop") == true).MenuSelection?.FirstOrDefault(x => x.Header?.Equals(item) == false && x.IsChecked == true);
                                if (previous != null)
                                {
                                    previous.IsChecked = false;
                                }
                            }
                        }
                        else if (item.Equals("Mute"))
                        {
                            // Flips the check first, then sends the new state explicitly under
                            // "Mute". MediaPlayerOperationCommand's "Mute" sends no value.
                            if (t.IsChecked == true)
                            {
                                t.IsChecked = false;
                            }
                            else
                            {
                                t.IsChecked = true;
                            }
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Mute" }, { "Mute", t.IsChecked } });
                        }
                        else if (item.Equals("Stereo") ||
                            item.Equals("RStereo") ||
                            item.Equals("Left") ||
                            item.Equals("Right") ||
                            item.Equals("Dolbys") ||
                            false)
                        {
                            // The header text is parsed as the LibVLCSharp AudioOutputChannel
                            // member of the same name, so headers must match the member names
                            // exactly.
                            AudioOutputChannel audioOutputChannel = (AudioOutputChannel)Enum.Parse(typeof(AudioOutputChannel), item);
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "SetChannel" }, { "SetChannel", audioOutputChannel } });
                            t.IsChecked = true;
                            // Keeps one checked entry in Audio > Soundtrack.
                            var previous = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Audio") == true).MenuSelection?.First(x => x.Header?.Equals("Soundtrack") == true).MenuSelection?.FirstOrDefault(x => x.Header?.Equals(item) == false && x.IsChecked == true);
                            if (previous != null)
                            {
                                previous.IsChecked = false;
                            }
                        }
                        else if (item.Equals("Audio delay"))
                        {
                            // Opens the audio delay dialog with the current delay in seconds; the
                            // callback does nothing.
                            _dialog.ShowDialog(PrismManager.PlayerAudioDelayView, new DialogParameters() { { "value", this.MediaPlayerSwitch.AudioDelaySecond } }, (args) => { });
                        }
                        else if (item.Equals("NetworkCaching"))
                        {
                            // Opens the network caching dialog with the current value; the
                            // callback does nothing.
                            _dialog.ShowDialog(PrismManager.PlayerNetworkCachingView, new DialogParameters() { { "value", this.MediaPlayerSwitch.NetworkCachingSecond } }, (args) => { });
                        }
                        else if (item.Equals("Hardware") ||
                            item.Equals("Software") ||
                            false)
                        {
                            // Tells both the player view model and the window which decoding mode
                            // was chosen.
                            if (item.Equals("Hardware"))
                            {
                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "EnableHardwareDecoding" }, { "EnableHardwareDecoding", true } });
                                WindowPublish(new Dictionary<string, object>() { { "Hardware", null } });
                            }
                            else
                            {
                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "EnableHardwareDecoding" }, { "EnableHardwareDecoding", false } });
                                WindowPublish(new Dictionary<string, object>() { { "Software", null } });
                            }
                            t.IsChecked = true;
                            // Unlike the other menus, this picks the first Decoding item whose
                            // header differs, checked or not. With two items that is always the
                            // other mode.
                            var other = MenuSelection.MenuSelection?.First(x => x.Header?.Equals("Other Setting") == true).MenuSelection?.First(x => x.Header?.Equals("Decoding") == true).MenuSelection?.First(x => x.Header?.Equals(item) == false);
                            if (other != null)
                            {
                                other.IsChecked = false;
                            }
                        }
                        else if (item.Equals("Exit"))
                        {
                            // 直接关闭窗口走统一清理流程
                            WindowPublish(new Dictionary<string, object>() { { "ForceClose", null } });
                        }
                        else if (item.Equals("VLC") || item.Equals("MPV") || item.Equals("FFmpeg"))
                        {
                            // "FFmpeg" and "MPV" map to their engines; every other header reaching
                            // here ("VLC") maps to Vlc.
                            var engineOption = item.Equals("FFmpeg")
                                ? PlayerEngine.FFmpeg
                                : item.Equals("MPV") ? PlayerEngine.Mpv : PlayerEngine.Vlc;
                            // Choosing the engine already in use does nothing.
                            if (engineOption != Engine)
                            {
                                // 播放器切换用新副窗口 + saved-state 模式 resume
                                var seconds = (int)MediaPlayerSwitch.MediaTime.TotalSeconds;
                                if (Episode != null)
                                {
                                    if (Episode.play_progress == null)
                                    {
                                        Episode.play_progress = new Play_progress();
                                    }
                                    Episode.play_progress.seconds = seconds;
                                }
                                if (MTDetail != null && MTDetail.box_type == (int)BoxType.Movie)
                                {
                                    MTDetail.seconds = seconds;
                                }

                                // The current and target engines are captured into locals, so the
                                // logs and the later ForceClose refer to the engines chosen at
                                // this moment.
                                var closingEngine = Engine;
                                var engineToOpen = engineOption;
                                AppLogger.Info($"[PlayerSwitch] begin {closingEngine} -> {engineToOpen}, pos={seconds}s", "Player");

                                // 强杀优先于同流时序：进入 Abort 状态，清除所有换画质副作用
                                AbortQualityHotSwap();

                                // Pauses the old engine with an explicit Pause=true. A failure is
                                // only logged, so the switch continues.
                                try { WindowViewModelPublishTo(closingEngine, new Dictionary<string, object>() { { "MediaPlayer", "Pause" }, { "Pause", true } }); }
                                catch (System.Exception ex) { AppLogger.Warning("[PlayerSwitch] pause old engine failed: " + ex.Message, "Player", ex); }

                                // The new engine is set in the global settings right away. Saving
                                // it is left to the background task below.
                                App.GlobalVariable.SettingConstant.Engine = engineOption;
                                // Snapshots MTDetail and Episode for the background task, which
                                // matches them against the download list the same way "Unloaded"
                                // does.
                                var mtForSave = MTDetail;
                                var epForSave = Episode;
                                // Every exception in this background save is swallowed, so a
                                // failed local save never stops the switch.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        var lst = App.Context.DownloadLstGet();
                                        if (mtForSave != null)
                                        {
                                            var downloadItem = lst.FirstOrDefault(x => x.MTDetail.id == mtForSave.id);
                                            if (downloadItem != null)
                                            {
                                                if (downloadItem.MTDetail.box_type == (int)BoxType.Movie)
                                                {
                                                    downloadItem.MTDetail.seconds = seconds;
                                                    App.Context.ContextSave();
                                                }
                                                else if (lst.FirstOrDefault(x => x.Episode?.id == epForSave?.id) is var ep && ep != null)
                                                {
                                                    if (ep.Episode != null)
                                                    {
                                                        if (ep.Episode.play_progress == null)
                                                        {
                                                            ep.Episode.play_progress = new Play_progress();
                                                        }
                                                        ep.Episode.play_progress.seconds = seconds;
                                                        App.Context.ContextSave();
                                                    }
                                                }
                                            }
                                        }
                                        // Save Setting 推迟到切换播放器之后再进行，防止 serialize VM graph 阻塞
                                        App.Context.RecordAdd(new EntityRecordItem() { Property = "SettingConstant", Value = JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant) });
                                    }
                                    catch (System.Exception) { }
                                });

                                // LoadingView gets a null "downloadurl" plus the current MTDetail
                                // and Episode. On Yes it returns MTDetail, Episode and QualityLst.
                                var loadingParameters = new DialogParameters()
                                {
                                    { "downloadurl", null },
                                    { "MTDetail", MTDetail },
                                    { "Episode", Episode }
                                };
                                // The resume position is copied for use inside the dialog
                                // callback.
                                var resumeSeconds = seconds;
                                _dialog.ShowDialog(PrismManager.LoadingView, loadingParameters, new Action<IDialogResult>((arg) =>
                                {
                                    // Only a Yes result continues. Otherwise the old engine stays
                                    // paused and the engine setting has already changed.
                                    if (arg.Result == ButtonResult.Yes)
                                    {
                                        if (arg.Parameters is DialogParameters resultParameters)
                                        {
                                            // These locals shadow the MTDetail and Episode
                                            // properties and refer to the objects returned by the
                                            // dialog.
                                            var MTDetail = resultParameters.GetValue<MTDetailModel>("MTDetail");
                                            var Episode = resultParameters.GetValue<EpisodeItem>("Episode");
                                            var qualityLst = resultParameters.GetValue<QualityLstModel>("QualityLst");
                                            // The position is reapplied to the returned objects,
                                            // even when they are not the instances updated above.
                                            // A position of 0 leaves them as returned.
                                            if (resumeSeconds > 0)
                                            {
                                                if (MTDetail != null && MTDetail.box_type == (int)BoxType.Movie)
                                                {
                                                    MTDetail.seconds = resumeSeconds;
                                                }
                                                if (Episode != null)
                                                {
                                                    if (Episode.play_progress == null)
                                                    {
                                                        Episode.play_progress = new Play_progress();
                                                    }
                                                    Episode.play_progress.seconds = resumeSeconds;
                                                }
                                            }

                                            //注销_eventAggregator
                                            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                                            // This instance unsubscribed just above, so it will
                                            // not handle the MediaPlay message below. That message
                                            // uses the same PlayerViewModel key and is meant for
                                            // the new window's view model.
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>() { { "Unloaded", null } }));
                                            AppLogger.Info($"[PlayerSwitch] ForceClose {closingEngine}, open {engineToOpen}", "Player");
                                            // Force-closes the window of the engine being
                                            // replaced.
                                            WindowPublishTo(closingEngine, new Dictionary<string, object>() { { "ForceClose", null } });
                                            // The new window is created at ApplicationIdle
                                            // priority, after the dispatcher has run pending
                                            // higher-priority work such as the close. It gets this
                                            // region manager and is brought to the foreground.
                                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                try
                                                {
                                                    var w = PlayerWindowFactory.Create(_container, engineToOpen);
                                                    RegionManager.SetRegionManager(w, _regionManager);
                                                    HandyControl.Tools.WindowHelper.SetWindowToForeground(w);
                                                    // MediaPlay is posted again at Loaded priority, so
                                                    // it is published after the new window has been
                                                    // created. It carries the returned MTDetail, Episode
                                                    // and QualityLst and the resume seconds.
                                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        AppLogger.Info($"[PlayerSwitch] MediaPlay on {engineToOpen}", "Player");
                                                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                                                            new Dictionary<string, object>() { { "MediaPlay", null }, { "MTDetail", MTDetail }, { "Episode", Episode }, { "QualityLst", qualityLst }, { "ResumeSeconds", resumeSeconds } }));
                                                    }), DispatcherPriority.Loaded);
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    // Errors creating the new window are logged only.
                                                    AppLogger.Error("[PlayerSwitch] open failed: " + ex.Message, "Player", ex);
                                                }
                                            }), DispatcherPriority.ApplicationIdle);
                                        }
                                    }
                                }));
                            }
                        }
                    }
                }
            });
            #endregion

            #region Tip Deal

            // Reads the current tip type and clears it to None before acting, so the banner is
            // dismissed whatever the choice. It then refocuses the window and handles the clicked
            // TipModel by type and text.
            TipOperationCommand = new DelegateCommand<object>((p) =>
            {
                var hasTipType = this.MediaPlayerSwitch.HasTip;
                this.MediaPlayerSwitch.HasTip = TipType.None;
                WindowPublish(new Dictionary<string, object>() { { "Focus", null } });
                if (p is TipModel tip)
                {
                    if (hasTipType == TipType.Hoppy)
                    {
                        // Any Hoppy tip action stops the buffering timer. ❌ also detaches its
                        // handler, so it stays inactive until a later "Loaded" reattaches it.
                        BufferingTimer.Enabled = false;
                        if (tip.Text.Equals("❌"))
                        {
                            BufferingTimer.Elapsed -= BufferingTimer_Elapsed;
                        }
                        else if (tip.Text.Equals("switch resolution"))
                        {
                            // Opens the speed test dialog. Only a Cancel result re-requests the
                            // play URL list for the current title, season and episode.
                            _dialog.ShowDialog(PrismManager.SpeedTestView, (args) =>
                            {
                                if (args.Result == ButtonResult.Cancel)
                                {
                                    MbpInterface.MovieTV_downloadurl_v4Async(MTDetail.box_type, MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0, "play").ContinueWith(t =>
                                    {
                                        // Analyze returns null when the response cannot be parsed,
                                        // in which case nothing further happens.
                                        var sc = IFHandle.Analyze<QualityLstModel>(t.Result, out var code);
                                        if (sc is not null)
                                        {
                                            // 解析分组数据以获取 audioTracks（所有清晰度共享同一份）
                                            QualityLstModel.ParseHLSFromList(sc, t.Result);

                                            // 匹配所有已下载的子标题
                                            MatchDownloadedItemsWithQualityList(sc, MTDetail, Episode);
                                            // The fresh list is handed to the quality list view
                                            // model together with MTDetail and Episode.
                                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>() { { "QualityLst", sc }, { "MTDetail", MTDetail }, { "Episode", Episode } }));
                                            // 优先保留当前清晰度
                                            var currentMfid = VideoInfo?.mfid;
                                            if (sc.list is not null && sc.list.Count > 0 && currentMfid.HasValue)
                                            {
                                                VideoInfo = sc.list.FirstOrDefault(x => x.mfid == currentMfid.Value);
                                            }
                                            // When the plain list gave no match, the HLS groups
                                            // are searched for a quality whose fid equals the old
                                            // mfid. A new QualityItemModel is built from it. The
                                            // first match ends the search.
                                            if (VideoInfo is null && sc.hasHLS && sc.hlsGroupedFiles is not null && currentMfid.HasValue)
                                            {
                                                // 在 HLS 分组里按 fid 匹配，保留当前清晰度 + 切 m3u8_url
                                                foreach (var gf in sc.hlsGroupedFiles)
                                                {
                                                    if (gf.qualityList is null) continue;
                                                    var match = gf.qualityList.FirstOrDefault(x => x.fid == currentMfid.Value);
                                                    if (match is not null)
                                                    {
                                                        VideoInfo = new QualityItemModel
                                                        {
                                                            m3u8_url = match.m3u8_url,
                                                            quality = match.quality,
                                                            vip_only = match.vip_only,
                                                            fid = match.fid
                                                        };
                                                        break;
                                                    }
                                                }
                                            }
                                            // If a quality was kept, the new URI plays from the
                                            // current position and both audio flags are reset to
                                            // false. If the old mfid was set but matched nothing,
                                            // VideoInfo stays null and nothing plays. If there was
                                            // no old mfid, VideoInfo is left as it was.
                                            if (VideoInfo is not null)
                                            {
                                                var playUri = VideoInfo.isHLS ? VideoInfo.m3u8_url : VideoInfo.path;
                                                WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Play" }, { "Uri", playUri }, { "seconds", MediaPlayerSwitch.MediaTime.TotalSeconds } });
                                                this.MediaPlayerSwitch.IsAudioLoaded = false;
                                                _initialHlsAudioActivated = false;
                                            }
                                        }
                                    });
                                }
                            });
                        }
                    }
                    else if (hasTipType == TipType.Ending)
                    {
                        if (tip.Text.Equals("❌"))
                        {
                            // ❌ on the ending tip sets the flag that keeps the skip-ending note
                            // closed.
                            _isSkipEndingNoteClosed = true;
                        }
                        else if (tip.Text.Equals("Next"))
                        {
                            // Marks and votes an end point for this episode at the remaining time:
                            // length 2700 s and position 2580 s give 120. Both calls are not
                            // awaited before switching to the next episode.
                            MbpInterface.TV_episode_title_markAsync(MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0, -1, (long)(MediaPlayerSwitch.MediaLength - MediaPlayerSwitch.MediaTime).TotalSeconds, "add");
                            MbpInterface.TV_episode_title_voteAsync(MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0, -1, (long)(MediaPlayerSwitch.MediaLength - MediaPlayerSwitch.MediaTime).TotalSeconds);
                            SwitchToEpisodeViaLoading(Episode, "Next");
                        }
                        else if (tip.Text.Equals(EpisodeTitle.end))
                        {
                            _dialog.ShowDialog(PrismManager.EpisodeSkipView, new DialogParameters() {
                                { "EpisodeTitle", EpisodeTitle },
                                { "MTDetail", MTDetail },
                                { "Episode", Episode },
                                { "VideoInfo", VideoInfo },
                                { "EndSkip", null }
                            },
                            (args) =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    Task.Run(async () =>
                                    {
                                        // 获取跳过片头片尾信息
                                        var et = IFHandle.Analyze<EpisodeTitleModel>(await MbpInterface.TV_episode_title_getAsync(MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0), out var code);
                                        if (et is not null)
                                        {
                                            EpisodeTitle = et;
                                        }
                                    });
                                }
                            });
                        }
                    }
                    else if (hasTipType == TipType.Opening || hasTipType == TipType.Recommended)
                    {
                        // "Reset" restarts the current source from 0.0 seconds.
                        if (tip.Text.Equals("Reset"))
                        {
                            var replayUri = VideoInfo?.isHLS == true ? VideoInfo?.m3u8_url : VideoInfo?.path;
                            WindowViewModelPublish(new Dictionary<string, object>() { { "MediaPlayer", "Play" }, { "Uri", replayUri }, { "seconds", 0.0 } });
                        }
                        else if (tip.Text.Equals(EpisodeTitle.start))
                        {
                            _dialog.ShowDialog(PrismManager.EpisodeSkipView, new DialogParameters() {
                                { "EpisodeTitle", EpisodeTitle },
                                { "MTDetail", MTDetail },
                                { "Episode", Episode },
                                { "VideoInfo", VideoInfo },
                            },
                            (args) =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    Task.Run(async () =>
                                    {
                                        // 获取跳过片头片尾信息
                                        var et = IFHandle.Analyze<EpisodeTitleModel>(await MbpInterface.TV_episode_title_getAsync(MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0), out var code);
                                        if (et is not null)
                                        {
                                            EpisodeTitle = et;
                                        }
                                    });
                                }
                            });
                        }
                    }
                }
            });

            // Handles the "Next" and "Skip" episode buttons. p.Equals is called on the parameter,
            // so the command needs a non-null one.
            EpisodeOperationCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("Next"))
                {
                    SwitchToEpisodeViaLoading(Episode, "Next");
                }
                else if (p.Equals("Skip"))
                {
                    // Opens the skip editor with the current title, episode and quality. On Yes,
                    // EpisodeTitle is refreshed from the server when the response parses.
                    _dialog.ShowDialog(PrismManager.EpisodeSkipView, new DialogParameters() {
                        { "EpisodeTitle", EpisodeTitle },
                        { "MTDetail", MTDetail },
                        { "Episode", Episode },
                        { "VideoInfo", VideoInfo }
                    },
                    (args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // 获取跳过片头片尾信息
                            MbpInterface.TV_episode_title_getAsync(MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0).ContinueWith(t =>
                            {
                                var et = IFHandle.Analyze<EpisodeTitleModel>(t.Result, out var code);
                                if (et is not null)
                                {
                                    EpisodeTitle = et;
                                }
                            });
                        }
                    });
                }
            });

            // 打开剧集浮层
            OpenEpisodePopupCommand = new DelegateCommand(() =>
            {
                // Opens the episode popup through PublishEpisodeListIfTv.
                PublishEpisodeListIfTv();
            });
            #endregion
        }
    }
}
