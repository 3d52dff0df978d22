/*
 * Turns keyed messages from the event aggregator into changes in the player UI: it embeds the
 * quality, audio, episode, subtitle and subtitle-widget views in content hosts, sends their data
 * to the matching view models, and reports popup state back when asked. On Loaded it hooks the
 * hosting window, and for an MPV player that window's owner too, for preview mouse and key events;
 * Unloaded removes the hooks. A click outside the bubble popups closes them. When a mouse down
 * closes a popup, it sets a one-shot flag, and the next left button up is then marked handled, so
 * the closing click goes no further. Incoming messages arrive on the publisher's thread, so UI
 * work is sent through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using DalroTia.Views;
using Prism.Events;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    ///<summary>
    ///PlayerView.xaml 的交互逻辑
    ///</summary>
    public partial class PlayerView : UserControl
    {
        /// <summary>
        /// Used both to subscribe to messages for this view and to publish messages to the view
        /// models and player windows.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Not used directly here; it is passed into each embedded view model this control creates.
        /// </summary>
        private readonly IDialogService _dialog;
        /// <summary>
        /// The window that currently carries the episode-popup click handlers. It is null when they
        /// are not attached, and it lets the attach step notice that the control now sits in a
        /// different window.
        /// </summary>
        private Window _episodeOutsideClickWindow;
        /// <summary>
        /// One-shot flag. A mouse down that closed a popup sets it, and the next left button up on
        /// the hooked window clears it and marks that up event handled.
        /// </summary>
        private bool _suppressPlayerClickPause;
        /// <summary>
        /// The player window hooked for the MPV bubbles. A non-null value means the hooks are
        /// attached, and it guards against attaching twice.
        /// </summary>
        private Window _mpvPopupWindow;
        /// <summary>
        /// The PlayerMpvWindow that owns the player window. It is hooked as well, so clicks and Esc
        /// on the owner also reach the bubble logic.
        /// </summary>
        private Window _mpvPopupOwner;

        /// <summary>
        /// 三个 MPV 内置气泡菜单:画质 / 字幕 / 音轨。
        /// 注意:剧集菜单 PopEpisodes 是另一套逻辑,
        /// 因此从联动范围里排除。
        /// </summary>
        private IEnumerable<Popup> MpvPopups => new[] { PopSubtitle, PopVideoQuality, PopAudio };

        /// <summary>
        /// 气泡保持 StaysOpen=true,由播放器窗口及其 Owner 的 PreviewMouseDown 负责关闭:
        ///   - 点击气泡按钮或气泡 Popup 子树:不关;
        ///   - 点击其它位置:关闭气泡;非按钮的左键点击播放器窗口时 SuppressPlayerClickPause,
        ///     吞掉“关闭气泡的那一下点击”,避免视频暂停。
        /// 按 Esc 也会关闭气泡。
        /// </summary>
        private void AttachMpvPopups()
        {
            // Popups are wired only when the control is inside a window whose Owner is a
            // PlayerMpvWindow; with any other host this method does nothing.
            var playerWindow = Window.GetWindow(this);
            if (playerWindow == null || playerWindow.Owner is not PlayerMpvWindow mpvOwner)
            {
                return;
            }

            // Loaded can fire more than once, and this guard keeps the handlers from being added
            // twice.
            if (_mpvPopupWindow != null)
            {
                return;
            }

            _mpvPopupWindow = playerWindow;
            _mpvPopupOwner = mpvOwner;

            foreach (Popup popup in MpvPopups)
            {
                // SetCurrentValue changes the effective value without replacing any binding set in
                // XAML; closing is then left to the preview handlers below.
                popup.SetCurrentValue(Popup.StaysOpenProperty, true);
                popup.Opened += MpvPopup_Opened;
                popup.Closed += MpvPopup_Closed;
            }

            // Preview events run before child controls see the click, so a popup can close before
            // the click reaches the video surface.
            playerWindow.PreviewMouseDown += MpvPopupOutsideMouseDown;
            mpvOwner.PreviewMouseDown += MpvPopupOutsideMouseDown;
            playerWindow.PreviewKeyDown += MpvPopupKeyDown;
            mpvOwner.PreviewKeyDown += MpvPopupKeyDown;

            // 剧集气泡关闭时同样重抬剩余气泡
            PopEpisodes.Closed += MpvPopup_Closed;
        }

        /// <summary>
        /// Reverses AttachMpvPopups, so Unloaded leaves no handlers on windows that may outlive
        /// this control. It returns at once if nothing was attached.
        /// </summary>
        private void DetachMpvPopups()
        {
            if (_mpvPopupWindow == null)
            {
                return;
            }

            _mpvPopupWindow.PreviewMouseDown -= MpvPopupOutsideMouseDown;
            _mpvPopupWindow.PreviewKeyDown -= MpvPopupKeyDown;

            if (_mpvPopupOwner != null)
            {
                _mpvPopupOwner.PreviewMouseDown -= MpvPopupOutsideMouseDown;
                _mpvPopupOwner.PreviewKeyDown -= MpvPopupKeyDown;
            }

            foreach (Popup popup in MpvPopups)
            {
                popup.Opened -= MpvPopup_Opened;
                popup.Closed -= MpvPopup_Closed;
                // Closes each bubble and puts StaysOpen back to false so none stays open once the
                // control leaves the window.
                popup.SetCurrentValue(Popup.IsOpenProperty, false);
                popup.SetCurrentValue(Popup.StaysOpenProperty, false);
            }

            PopEpisodes.Closed -= MpvPopup_Closed;

            _mpvPopupWindow = null;
            _mpvPopupOwner = null;
        }

        /// <summary>一次只允许一个气泡,打开新气泡时关掉其它两个。</summary>
        private void MpvPopup_Opened(object sender, EventArgs e)
        {
            foreach (Popup popup in MpvPopups)
            {
                // Only the three MPV bubbles are closed here; the episodes popup is not in
                // MpvPopups and keeps its state.
                if (!ReferenceEquals(popup, sender))
                {
                    popup.SetCurrentValue(Popup.IsOpenProperty, false);
                }
            }
        }

        /// <summary>
        /// 任一气泡关闭后把剩余可见气泡重抬到前面。
        /// 异步到 Dispatcher,延后到空闲时再抬。
        /// </summary>
        private void MpvPopup_Closed(object sender, EventArgs e)
        {
            // ContextIdle runs the raise after the closed popup's window is gone and layout has
            // settled, so the bubbles still open are brought forward last.
            Dispatcher.BeginInvoke(new Action(RaiseMpvPopups), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Also called from other code, since it is internal. It does nothing unless the MPV hooks
        /// are attached, and it includes the episodes popup among the popups it brings to the
        /// front.
        /// </summary>
        internal void RaiseMpvPopups()
        {
            if (_mpvPopupWindow == null)
            {
                return;
            }

            foreach (Popup popup in MpvPopups.Concat(new[] { PopEpisodes }))
            {
                // A closed popup or one with no child is skipped; only visible content is brought
                // forward.
                if (popup.IsOpen && popup.Child != null)
                {
                    PopupNonTopmost.BringVisualToFront(popup.Child);
                }
            }
        }

        /// <summary>
        /// Runs for mouse downs on both the player window and its owner. It first decides whether
        /// the click landed on any button, then closes each open bubble that was neither clicked
        /// inside nor clicked through its placement target.
        /// </summary>
        private void MpvPopupOutsideMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool isButtonClick = false;

            if (e.OriginalSource is DependencyObject source)
            {
                DependencyObject current = source;

                while (current != null)
                {
                    if (current is ButtonBase)
                    {
                        isButtonClick = true;
                        break;
                    }

                    // Visual elements are walked up the visual tree; other elements, such as text
                    // content, use the logical parent, so a click on a button's text still counts
                    // as a button click.
                    current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
                }
            }

            foreach (Popup popup in MpvPopups)
            {
                if (!popup.IsOpen || IsClickInsidePopupChild(popup.Child, e))
                {
                    continue;
                }

                // A click on the popup's own toggle button is left alone, so the button's toggle
                // decides the new state and the popup does not close and then reopen.
                if (popup.PlacementTarget?.IsMouseOver == true)
                {
                    continue;
                }

                popup.SetCurrentValue(Popup.IsOpenProperty, false);

                // 非按钮、来自播放器窗口自身的左键点击:吞掉随之而来的单击暂停。
                if (!isButtonClick &&
                    (sender == _mpvPopupWindow) &&
                    e.ChangedButton == MouseButton.Left)
                {
                    // Only clicks on the player window itself set the flag. Clicks on the owner
                    // window or on a button close the bubble but let the click pass on normally.
                    SuppressPlayerClickPause();
                }
            }
        }

        /// <summary>
        /// Esc closes every open MPV bubble. The key is marked handled only if at least one bubble
        /// was open, so Esc keeps its other uses otherwise.
        /// </summary>
        private void MpvPopupKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            foreach (Popup popup in MpvPopups)
            {
                if (popup.IsOpen)
                {
                    popup.SetCurrentValue(Popup.IsOpenProperty, false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 当前是否有界面浮层打开(画质/字幕/音轨/剧集气泡,
        /// 或 CtrSubtitleWidgets 中除 SubtitleControlView 以外的字幕小界面)。
        /// </summary>
        public bool HasOpenChromePopup
        {
            // Checks the same conditions as the TimeSpan branch in OnMessageReceived. Any
            // exception while reading the popups gives false, meaning nothing is open.
            get
            {
                try
                {
                    if (PopVideoQuality.IsOpen || PopSubtitle.IsOpen || PopAudio.IsOpen || PopEpisodes.IsOpen)
                    {
                        return true;
                    }

                    // An empty widget host and the plain subtitle control view both count as
                    // closed; any other widget counts as an open overlay.
                    return CtrSubtitleWidgets.Content is not SubtitleControlView && CtrSubtitleWidgets.Content != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 静态重载:传入任意 content,若是 PlayerView 就读 HasOpenChromePopup。
        /// </summary>
        public static bool ContentHasOpenPopup(object content)
        {
            // For example, a null value or any object that is not a PlayerView gives false.
            return content is PlayerView view && view.HasOpenChromePopup;
        }

        public PlayerView(IEventAggregator eventAggregator, IDialogService dialog)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Only messages keyed to PlayerView reach OnMessageReceived. PublisherThread runs the
            // handler on the sender's thread, which is why the handlers below go through a
            // dispatcher. The false argument makes Prism hold the subscriber by a weak reference.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.PlayerView));

            // Every mouse down inside the view records this window as the owner for dialogs and
            // tells the player view model that the user interacted, which it can use to reset idle
            // or focus state.
            PreviewMouseDown += (_, _) =>
            {
                DialogOwnerHelper.RememberFromVisual(this);
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                {
                    { "UserInteracted", null }
                }));
            };

            // The click hooks need a window, which exists only after load. Both attach methods
            // guard against a repeat Loaded.
            Loaded += (_, _) =>
            {
                AttachEpisodeOutsideClickHook();
                AttachMpvPopups();
            };
            Unloaded += (_, _) =>
            {
                DetachMpvPopups();
                DetachEpisodeOutsideClickHook();
            };
        }

        /// <summary>
        /// Handles one message per call. Keys are tested in a fixed order and each branch returns,
        /// so a dictionary holding several keys is handled only by the first one that matches. A
        /// null dictionary is ignored.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;

            if (dic != null)
            {
                // On teardown, this view stops listening, tells the episode list view model to
                // unsubscribe too, and drops the embedded episode view.
                if (dic.ContainsKey("Unloaded"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoEpisodeLstViewModel, new Dictionary<string, object>
                    {
                        { "Unsubscribe", null }
                    }));
                    CtrVideoEpisode.Content = null;
                    return;
                }

                if (dic.ContainsKey("SliderProgress"))
                {
                    // Replies with the slider control itself, not a value, so the view model can
                    // work on the progress slider directly.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                    {
                        { "SliderProgress", SliderProgress }
                    }));
                    return;
                }

                if (dic.ContainsKey("PopVideoQuality"))
                {
                    // The value is formatted to a string and parsed, so a bool or the text
                    // "true"/"false" in any letter case both work; null or any other text makes
                    // bool.Parse throw FormatException.
                    BtnQuality.IsChecked = bool.Parse($"{dic["PopVideoQuality"]}");
                    return;
                }

                if (dic.ContainsKey("PopAudio"))
                {
                    BtnAudio.IsChecked = bool.Parse($"{dic["PopAudio"]}");
                    return;
                }

                if (dic.ContainsKey("PopSubtitle"))
                {
                    bool isOpen = bool.Parse($"{dic["PopSubtitle"]}");
                    BtnCC.IsChecked = isOpen;
                    // When the subtitle bubble closes, the window's stacking order is restored
                    // without taking focus away from the video.
                    if (!isOpen)
                    {
                        DialogOwnerHelper.RememberFromVisual(this);
                        DialogOwnerHelper.RestoreZOrder(Window.GetWindow(this), activate: false);
                    }
                    return;
                }

                if (dic.ContainsKey("PopEpisodes"))
                {
                    bool isOpen = bool.Parse($"{dic["PopEpisodes"]}");
                    // Both the button and the popup are set explicitly. Send priority runs this
                    // ahead of other queued work, and the click hook is re-attached on open in
                    // case the control moved to another window.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        BtnEpisodes.IsChecked = isOpen;
                        PopEpisodes.IsOpen = isOpen;
                        if (isOpen)
                        {
                            AttachEpisodeOutsideClickHook();
                        }
                    }, System.Windows.Threading.DispatcherPriority.Send);
                    return;
                }

                if (dic.ContainsKey("PopEpisodesStaysOpen"))
                {
                    // This key is accepted and ignored so it cannot fall through to a later
                    // branch.
                    return;
                }

                if (dic.ContainsKey("TimeSpan"))
                {
                    // Invoke waits for the UI thread because popup state can only be read there.
                    // For example, if only PopAudio is open, focus mode is not requested and all
                    // three player windows are told HideCursor false.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        bool anyPopupOpen = PopVideoQuality.IsOpen || PopSubtitle.IsOpen || PopAudio.IsOpen || PopEpisodes.IsOpen;

                        // CtrSubtitleWidgets 中除 SubtitleControlView 以外的字幕小界面也算浮层。
                        bool subtitleWidgetOpen = CtrSubtitleWidgets.Content is not SubtitleControlView && CtrSubtitleWidgets.Content != null;

                        if (!anyPopupOpen && !subtitleWidgetOpen)
                        {
                            // With no overlay open, the view model enters focus mode and every
                            // player window type hides the cursor; only the window type actually
                            // in use is expected to react.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "IsFocusMode", true }
                            }));

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", true }
                            }));

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", true }
                            }));

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", true }
                            }));
                        }
                        else
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerFFmpegWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", false }
                            }));

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerVlcWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", false }
                            }));

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerMpvWindow, new Dictionary<string, object>
                            {
                                { "TimeSpan", null },
                                { "HideCursor", false }
                            }));
                        }
                    });

                    return;
                }

                // ========================= 内嵌气泡内容 =========================
                // 把气泡 UserControl 内嵌进 CtrVideoQuality/CtrVideoAudio/CtrVideoSubtitle/CtrVideoEpisode。
                if (dic.TryGetValue("CtrVideoQuality", out object qualityValue) && qualityValue is QualityLstModel qualityLst)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        // A new view and view model are created for every quality message,
                        // replacing any earlier one, unlike the audio and episode hosts, which are
                        // reused.
                        CtrVideoQuality.Content = new VideoQualityLstView { DataContext = new VideoQualityLstViewModel(_eventAggregator, _dialog) };

                        // The view is assigned first so these messages go out after the new view
                        // model exists. MTDetail and Episode are null when missing, and the
                        // selected item is sent in a second message only if present.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>
                        {
                            { "QualityLst", qualityLst },
                            { "MTDetail", dic.GetValueOrDefault("MTDetail") },
                            { "Episode", dic.GetValueOrDefault("Episode") }
                        }));

                        if (dic.GetValueOrDefault("SelectedQualityItem") is QualityItemModel qualityItem)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>
                            {
                                { "SelectQualityItem", qualityItem }
                            }));
                        }
                    });
                    return;
                }

                if (dic.TryGetValue("CtrVideoAudio", out object audioValue) && audioValue is AudioLstModel audioLst)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        // The audio view is created once; later messages only send a new list to
                        // the existing view model.
                        if (CtrVideoAudio.Content == null)
                        {
                            CtrVideoAudio.Content = new VideoAudioLstView { DataContext = new VideoAudioLstViewModel(_eventAggregator, _dialog) };

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoAudioLstViewModel, new Dictionary<string, object>
                            {
                                { "AudioLst", audioLst }
                            }));
                        }
                        else
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoAudioLstViewModel, new Dictionary<string, object>
                            {
                                { "AudioLst", audioLst }
                            }));
                        }
                    });
                    return;
                }

                if (dic.ContainsKey("CtrVideoEpisode"))
                {
                    // Values are read before the dispatcher hop, so the queued work does not
                    // depend on the dictionary later.
                    var mtDetail = dic.GetValueOrDefault("MTDetail");
                    var episode = dic.GetValueOrDefault("Episode");
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (CtrVideoEpisode.Content == null)
                        {
                            CtrVideoEpisode.Content = new VideoEpisodeLstView { DataContext = new VideoEpisodeLstViewModel(_eventAggregator, _dialog) };
                        }

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoEpisodeLstViewModel, new Dictionary<string, object>
                        {
                            { "MTDetail", mtDetail },
                            { "Episode", episode }
                        }));
                    });
                    return;
                }

                if (dic.ContainsKey("CtrVideoSubtitle"))
                {
                    // Unlike the branches above, this indexer requires MTDetail, Episode and
                    // VideoInfo; if any is missing, KeyNotFoundException is thrown before anything
                    // is queued.
                    var mtDetail = dic["MTDetail"];
                    var episode = dic["Episode"];
                    var videoInfo = dic["VideoInfo"];

                    Dispatcher.InvokeAsync(() =>
                    {
                        EnsureSubtitleListView();
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>
                        {
                            { "MTDetail", mtDetail },
                            { "Episode", episode },
                            { "VideoInfo", videoInfo }
                        }));
                    });
                    return;
                }

                if (dic.ContainsKey("CtrSubtitleContent"))
                {
                    var mtDetail = dic["MTDetail"];
                    var episode = dic["Episode"];
                    var videoInfo = dic["VideoInfo"];

                    Dispatcher.InvokeAsync(() =>
                    {
                        if (CtrSubtitleContent.Content == null)
                        {
                            // Created once per control; later messages only resend the detail,
                            // episode and video info.
                            CtrSubtitleContent.Content = new SubtitleContentView(_eventAggregator) { DataContext = new SubtitleContentViewModel(_eventAggregator, _dialog) };
                        }

                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                        {
                            { "MTDetail", mtDetail },
                            { "Episode", episode },
                            { "VideoInfo", videoInfo }
                        }));
                    });
                    return;
                }

                // 字幕小界面(透明度 / 偏移 / 样式等)挂到 CtrSubtitleWidgets。
                if (dic.ContainsKey("CtrSubtitleWidgets"))
                {
                    var subtitleProperty = dic.GetValueOrDefault("SubtitleProperty");
                    var subtitleItem = dic.GetValueOrDefault("SubtitleItem");
                    var delayItems = dic.GetValueOrDefault("DelayItems");
                    var boxType = dic.GetValueOrDefault("BoxType");

                    Dispatcher.InvokeAsync(() =>
                    {
                        // The dialog owner and stacking order are refreshed before the widget is
                        // swapped.
                        DialogOwnerHelper.RememberFromVisual(this);
                        DialogOwnerHelper.RestoreZOrder(Window.GetWindow(this), false);
                        UserControl subtitleView = null;
                        string subtitleViewModelKey = null;

                        // The value must be a string key naming one widget. A non-string or
                        // unknown key leaves subtitleView null, so the host is cleared and any
                        // open widget closes.
                        if (dic["CtrSubtitleWidgets"] is string widgetKey)
                        {
                            if (widgetKey == PrismManager.SubtitleControlView)
                            {
                                // These four view models get SubtitleProperty set through
                                // CreateSubtitleWidget before binding, so the view binds to an
                                // already filled model.
                                subtitleView = CreateSubtitleWidget(new SubtitleControlView(), new SubtitleControlViewModel(_eventAggregator, _dialog), subtitleProperty);
                                subtitleViewModelKey = PrismManager.SubtitleControlViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleDelayListView)
                            {
                                subtitleView = new SubtitleDelayListView { DataContext = new SubtitleDelayListViewModel(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitleDelayListViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleDelayRecommendView)
                            {
                                subtitleView = new SubtitleDelayRecommendView { DataContext = new SubtitleDelayRecommendViewModel(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitleDelayRecommendViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleFontFamilyView)
                            {
                                subtitleView = CreateSubtitleWidget(new SubtitleFontFamilyView(), new SubtitleFontFamilyViewModel(_eventAggregator, _dialog), subtitleProperty);
                                subtitleViewModelKey = PrismManager.SubtitleFontFamilyViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleFontSettingsView)
                            {
                                subtitleView = CreateSubtitleWidget(new SubtitleFontSettingsView(), new SubtitleFontSettingsViewModel(_eventAggregator, _dialog), subtitleProperty);
                                subtitleViewModelKey = PrismManager.SubtitleFontSettingsViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleFontSizeView)
                            {
                                subtitleView = CreateSubtitleWidget(new SubtitleFontSizeView(), new SubtitleFontSizeViewModel(_eventAggregator, _dialog), subtitleProperty);
                                subtitleViewModelKey = PrismManager.SubtitleFontSizeViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitlePreviewView)
                            {
                                subtitleView = new SubtitlePreviewView { DataContext = new SubtitlePreviewViewModel(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitlePreviewViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleTranscodeView)
                            {
                                subtitleView = new SubtitleTranscodeView { DataContext = new SubtitleTranscodeViewModel(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitleTranscodeViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleTranslateView)
                            {
                                // The translate view model comes from GetOrCreate, so its instance
                                // can be reused across openings while the others are new each
                                // time.
                                subtitleView = new SubtitleTranslateView { DataContext = SubtitleTranslateViewModel.GetOrCreate(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitleTranslateViewModel;
                            }
                            else if (widgetKey == PrismManager.SubtitleVoteView)
                            {
                                subtitleView = new SubtitleVoteView { DataContext = new SubtitleVoteViewModel(_eventAggregator, _dialog) };
                                subtitleViewModelKey = PrismManager.SubtitleVoteViewModel;
                            }
                        }

                        CtrSubtitleWidgets.Content = subtitleView;

                        // Follow-up messages go out only when a widget was built and
                        // SubtitleProperty was supplied. They are sent in order: property and box
                        // type, then the subtitle item, then delay items, each optional one only
                        // if present.
                        if (subtitleView != null && subtitleViewModelKey != null && subtitleProperty != null)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(subtitleViewModelKey, new Dictionary<string, object>
                            {
                                { "SubtitleProperty", subtitleProperty },
                                { "BoxType", boxType }
                            }));

                            if (subtitleItem != null)
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(subtitleViewModelKey, new Dictionary<string, object>
                                {
                                    { "SubtitleItem", subtitleItem }
                                }));
                            }

                            if (delayItems != null)
                            {
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(subtitleViewModelKey, new Dictionary<string, object>
                                {
                                    { "DelayItems", delayItems }
                                }));
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// On open, the click hook is re-attached and the embedded episode list is sized against
        /// the screen, measured from the episodes button.
        /// </summary>
        private void PopEpisodes_Opened(object sender, EventArgs e)
        {
            TracePopupState("PopEpisodes.Opened");
            AttachEpisodeOutsideClickHook();

            if (CtrVideoEpisode.Content is VideoEpisodeLstView episodeView)
            {
                episodeView.ApplyScreenHeightLimit(BtnEpisodes);
            }
        }

        /// <summary>
        /// Idempotent for the same window. If the control is now in a different window, the old
        /// handlers are removed first so only one window carries them.
        /// </summary>
        private void AttachEpisodeOutsideClickHook()
        {
            Window playerWindow = Window.GetWindow(this);
            if (playerWindow == null)
            {
                return;
            }

            if (!ReferenceEquals(_episodeOutsideClickWindow, playerWindow))
            {
                DetachEpisodeOutsideClickHook();
                _episodeOutsideClickWindow = playerWindow;
                playerWindow.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDownForEpisodes;
                playerWindow.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUpForEpisodes;
            }
        }

        private void DetachEpisodeOutsideClickHook()
        {
            if (_episodeOutsideClickWindow != null)
            {
                _episodeOutsideClickWindow.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDownForEpisodes;
                _episodeOutsideClickWindow.PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUpForEpisodes;
                _episodeOutsideClickWindow = null;
            }

            // Clearing the flag here keeps a suppression set in one window from swallowing a later
            // click after re-hooking.
            _suppressPlayerClickPause = false;
        }

        /// <summary>
        /// The subtitle list always uses the shared view model from GetOrCreate. An existing view
        /// is kept and only rebound when it points at a different instance; otherwise a view is
        /// created.
        /// </summary>
        private void EnsureSubtitleListView()
        {
            var viewModel = VideoSubtitleLstViewModel.GetOrCreate(_eventAggregator, _dialog);
            if (CtrVideoSubtitle.Content is VideoSubtitleLstView existing)
            {
                if (!ReferenceEquals(existing.DataContext, viewModel))
                {
                    existing.DataContext = viewModel;
                }
                return;
            }

            CtrVideoSubtitle.Content = new VideoSubtitleLstView { DataContext = viewModel };
        }

        /// <summary>
        /// Order matters: clicks inside the episodes popup or its season/year filter are ignored
        /// first, then clicks on the episodes button are left to the button's own toggle. An
        /// outside click with the filter open closes only the filter, so two outside clicks are
        /// needed to close both.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDownForEpisodes(object sender, MouseButtonEventArgs e)
        {
            TracePopupState($"Window.MouseDown source={e.OriginalSource?.GetType().Name}");

            if (!PopEpisodes.IsOpen)
            {
                return;
            }

            if (IsClickInsideEpisodesPopup(e) || IsClickInsideFilterPopup(e))
            {
                TracePopupState("Window.MouseDown ignored: inside popup");
                return;
            }

            if (IsClickOnEpisodesButton(e))
            {
                TracePopupState("Window.MouseDown ignored: episodes button");
                return;
            }

            if (TryCloseEpisodeFilterOnly())
            {
                TracePopupState("Window.MouseDown action: close filter only");
                SuppressPlayerClickPause();
                // Marking the down event handled and setting the flag stops both halves of the
                // click from reaching the video.
                e.Handled = true;
                return;
            }

            TracePopupState("Window.MouseDown action: close episodes");
            // Closing goes through the button's checked state rather than through PopEpisodes
            // directly.
            BtnEpisodes.IsChecked = false;
            SuppressPlayerClickPause();
            e.Handled = true;
        }

        /// <summary>
        /// Consumes the flag once: the first left button up after a suppressing mouse down is
        /// marked handled, and later ones pass through.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUpForEpisodes(object sender, MouseButtonEventArgs e)
        {
            if (!_suppressPlayerClickPause)
            {
                return;
            }

            _suppressPlayerClickPause = false;
            e.Handled = true;
        }

        private void SuppressPlayerClickPause()
        {
            _suppressPlayerClickPause = true;
        }

        private void PopEpisodes_Closed(object sender, EventArgs e)
        {
            TracePopupState("PopEpisodes.Closed entered");

            // Whatever closed the popup, the filter state is reset and the button is unchecked so
            // the next open starts from a consistent state.
            if (CtrVideoEpisode.Content is FrameworkElement elementContent &&
                elementContent.DataContext is VideoEpisodeLstViewModel vm)
            {
                vm.IsFilterPopupOpen = false;
            }

            if (BtnEpisodes.IsChecked == true)
            {
                BtnEpisodes.IsChecked = false;
            }

            TracePopupState("PopEpisodes.Closed completed");
        }

        /// <summary>
        /// Writes one line under the PopupTrace category, for example "PopEpisodes.Opened;
        /// episodes=True; button=True; filter=False".
        /// </summary>
        internal void TracePopupState(string action)
        {
            bool filterOpen = CtrVideoEpisode.Content is FrameworkElement elementContent &&
                              elementContent.DataContext is VideoEpisodeLstViewModel vm &&
                              vm.IsFilterPopupOpen;

            AppLogger.Error($"{action}; episodes={PopEpisodes.IsOpen}; button={BtnEpisodes.IsChecked}; filter={filterOpen}", "PopupTrace");
        }

        private bool IsClickOnEpisodesButton(MouseButtonEventArgs e)
        {
            // Without a DependencyObject source, the ancestor walk cannot run, so only the hover
            // state decides.
            if (e.OriginalSource is not DependencyObject source)
            {
                return BtnEpisodes.IsMouseOver;
            }

            return IsDescendantOf(source, BtnEpisodes) || BtnEpisodes.IsMouseOver;
        }

        /// <summary>
        /// Returns true only when an embedded episode list has its filter popup open and the close
        /// command was run.
        /// </summary>
        private bool TryCloseEpisodeFilterOnly()
        {
            if (CtrVideoEpisode?.Content is FrameworkElement elementContent &&
                elementContent.DataContext is VideoEpisodeLstViewModel vm &&
                vm.IsFilterPopupOpen)
            {
                vm.CloseFilterPopupCommand.Execute();
                return true;
            }

            return false;
        }

        private bool IsClickInsideEpisodesPopup(MouseButtonEventArgs e)
        {
            return IsClickInsidePopupChild(PopEpisodes.Child, e);
        }

        private bool IsClickInsideFilterPopup(MouseButtonEventArgs e)
        {
            if (CtrVideoEpisode?.Content is not VideoEpisodeLstView episodeView)
            {
                return false;
            }

            return IsClickInsidePopupChild(episodeView.PopSeasonYearFilter?.Child, e);
        }

        /// <summary>
        /// Decides whether a click falls inside a popup's content. Null or hidden content gives
        /// false, and hover gives a quick yes; otherwise the click point and the content's corners
        /// are compared in screen coordinates.
        /// </summary>
        private static bool IsClickInsidePopupChild(UIElement child, MouseButtonEventArgs e)
        {
            if (child is null || !child.IsVisible)
            {
                return false;
            }

            if (child.IsMouseOver)
            {
                return true;
            }

            try
            {
                // Content that is not laid out yet has no area to hit.
                if (child.RenderSize.Width <= 0 || child.RenderSize.Height <= 0)
                {
                    return false;
                }

                // PointToScreen needs the visual to be attached to a presentation source; a
                // detached source counts as outside.
                if (e.OriginalSource is not Visual source || PresentationSource.FromVisual(source) is null)
                {
                    return false;
                }

                // Example: content whose top-left is at screen point (100, 200) with size 300x150
                // spans x 100 to 400 and y 200 to 350, so a click at (250, 360) is outside. Edges
                // count as inside.
                Point screenPoint = source.PointToScreen(e.GetPosition((IInputElement)source));
                Point topLeft = child.PointToScreen(new Point(0, 0));
                Point bottomRight = child.PointToScreen(new Point(child.RenderSize.Width, child.RenderSize.Height));

                return screenPoint.X >= topLeft.X &&
                       screenPoint.X <= bottomRight.X &&
                       screenPoint.Y >= topLeft.Y &&
                       screenPoint.Y <= bottomRight.Y;
            }
            catch
            {
                // Any failure while converting coordinates counts as outside.
                return false;
            }
        }

        private static bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
        {
            // A null source or ancestor gives false.
            if (source is null || ancestor is null)
            {
                return false;
            }

            DependencyObject current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }

                // Visual elements are walked up the visual tree. Text runs and other non-Visual
                // elements fall back to the logical parent.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Fills SubtitleProperty on the four view model types that have it, but only when the
        /// value is a SubtitlePropertyModel; any other view model or value is bound unchanged. The
        /// same view instance is returned with the view model as its DataContext.
        /// </summary>
        private static UserControl CreateSubtitleWidget(UserControl view, object viewModel, object subtitleProperty)
        {
            if (subtitleProperty is SubtitlePropertyModel bindedSubtitleProperty)
            {
                switch (viewModel)
                {
                    case SubtitleControlViewModel control:
                        control.SubtitleProperty = bindedSubtitleProperty;
                        break;
                    case SubtitleFontSettingsViewModel settings:
                        settings.SubtitleProperty = bindedSubtitleProperty;
                        break;
                    case SubtitleFontSizeViewModel size:
                        size.SubtitleProperty = bindedSubtitleProperty;
                        break;
                    case SubtitleFontFamilyViewModel font:
                        font.SubtitleProperty = bindedSubtitleProperty;
                        break;
                }
            }

            view.DataContext = viewModel;
            return view;
        }

    }
}
