/*
 * Drives the subtitle overlay from MessageSentEvent messages keyed to this view model, picking one
 * action per message from the keys it carries. Every instance works on one static
 * SubtitlePropertyModel, created lazily from a stored JSON record the first time any instance
 * reads SubtitleProperty; that first read also hooks the content and delay handlers. Delays chosen
 * by the user are kept per subtitle sid in an in-memory map, which UnloadedCommand writes back to
 * the record store together with the style settings. Results go out as messages to PlayerView,
 * PlayerViewModel and the delay and vote view models, and a mouse command lets the subtitle be
 * dragged vertically while positioning mode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleContentViewModel : BindableBase
{
    /// <summary>
    /// Record key under which the sid-to-delay map is stored as JSON.
    /// </summary>
    private const string SubtitleDelayBySidRecordKey = "SubtitleDelayBySid";
    /// <summary>
    /// Maps subtitle sid to delay in whole seconds; every read and write goes through
    /// _subtitleDelayMapLock because the unload task serializes it on a thread-pool thread.
    /// </summary>
    private readonly Dictionary<int, int> _subtitleDelayBySid = new();
    private readonly object _subtitleDelayMapLock = new();

    private readonly IEventAggregator _eventAggregator;

    private readonly IDialogService _dialog;

    /// <summary>
    /// Last playback time from a TimeChanged message; the Delay message turns an absolute time into
    /// an offset from it.
    /// </summary>
    private TimeSpan MediaTime { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Set before the stored map is read, so loading is attempted at most once per instance, even
    /// when no record exists.
    /// </summary>
    private bool _subtitleDelayMapLoaded;

    /// <summary>
    /// Prevents a second PropertyChanged subscription on the same model; cleared on unload.
    /// </summary>
    private bool _subtitleDelayPersistenceSubscribed;

    private MTDetailModel _mTDetail;

    private EpisodeItem _episode;

    /// <summary>
    /// Static, so it guards the shared model across all instances.
    /// </summary>
    private static readonly object _sharedSubtitlePropertyLock = new();

    /// <summary>
    /// Public field behind VideoInfo; assigning it directly skips change notification.
    /// </summary>
    public QualityItemModel _videoInfo;

    /// <summary>
    /// Static, so the style settings and the current subtitle are shared by every instance of this
    /// view model.
    /// </summary>
    private static SubtitlePropertyModel _sharedSubtitleProperty;

    private SubtitlePropertyModel _subtitleProperty;

    private bool _isFocusMode;

    private bool _isPosition;

    public MTDetailModel MTDetail
    {
        get => _mTDetail;
        set => SetProperty(ref _mTDetail, value);
    }

    public EpisodeItem Episode
    {
        get => _episode;
        set => SetProperty(ref _episode, value);
    }

    public QualityItemModel VideoInfo
    {
        get => _videoInfo;
        set => SetProperty(ref _videoInfo, value);
    }

    public SubtitlePropertyModel SubtitleProperty
    {
        get
        {
            // Each instance sets up its own reference on first read; the shared model is created
            // at most once, inside the lock.
            if (_subtitleProperty == null)
            {
                lock (_sharedSubtitlePropertyLock)
                {
                    if (_sharedSubtitleProperty == null)
                    {
                        // Reads the record that UnloadedCommand writes under the same name.
                        var contextSubtitleProperty = App.Context.RecordGet(nameof(SubtitleProperty));
                        if (contextSubtitleProperty != null)
                        {
                            var subtitlePropertyModel =
                                JsonOperation.DeserializeObject<SubtitlePropertyModel>(contextSubtitleProperty);

                            if (subtitlePropertyModel != null)
                            {
                                // Only the five style fields are copied, so a restored model
                                // starts with no subtitle item, content or delay.
                                _sharedSubtitleProperty = new SubtitlePropertyModel
                                {
                                    FontSize = subtitlePropertyModel.FontSize,
                                    Foreground = subtitlePropertyModel.Foreground,
                                    Background = subtitlePropertyModel.Background,
                                    FontFamily = subtitlePropertyModel.FontFamily,
                                    Position = subtitlePropertyModel.Position
                                };
                            }
                            else
                            {
                                // A record that deserializes to null falls back to default
                                // settings, just as a missing record does.
                                _sharedSubtitleProperty = new SubtitlePropertyModel();
                            }
                        }
                        else
                        {
                            _sharedSubtitleProperty = new SubtitlePropertyModel();
                        }
                    }
                }

                _subtitleProperty = _sharedSubtitleProperty;
                // Removing before adding leaves exactly one handler, even when another instance
                // already hooked the same shared model.
                _subtitleProperty.ContentChanged -= SubtitleContentChanged;
                _subtitleProperty.ContentChanged += SubtitleContentChanged;
                // Delay tracking is attached here, so it becomes active only once something reads
                // SubtitleProperty.
                TrySubscribeDelayPersistence();
            }

            return _subtitleProperty;
        }
        // A value assigned through this setter is not hooked to ContentChanged or delay tracking;
        // only the getter's first initialization attaches those handlers.
        set => SetProperty(ref _subtitleProperty, value);
    }

    /// <summary>
    /// Returns the shared model without creating it, so it stays null until some instance has read
    /// SubtitleProperty.
    /// </summary>
    public static SubtitlePropertyModel SharedSubtitleProperty
    {
        get
        {
            lock (_sharedSubtitlePropertyLock)
            {
                return _sharedSubtitleProperty;
            }
        }
    }

    public bool IsFocusMode
    {
        get => _isFocusMode;
        set => SetProperty(ref _isFocusMode, value);
    }

    public bool IsPosition
    {
        get => _isPosition;
        set => SetProperty(ref _isPosition, value);
    }

    public SubtitleContentViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // Only messages whose Key equals SubtitleContentViewModel reach the handler, which runs on
        // the publisher's thread; the subscription holds a weak reference, and UnloadedCommand
        // removes it explicitly.
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.SubtitleContentViewModel));

        // Tears down in order: stop receiving messages, tell the view to unsubscribe, detach the
        // model handlers, then save state in the background.
        UnloadedCommand = new DelegateCommand<object>(p =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.SubtitleContentView,
                    new Dictionary<string, object> { ["Unsubscribe"] = null }));
            if (_subtitleProperty != null)
            {
                _subtitleProperty.ContentChanged -= SubtitleContentChanged;
                _subtitleProperty.PropertyChanged -= OnSubtitlePropertyDelayChanged;
                _subtitleDelayPersistenceSubscribed = false;
            }
            Task.Run(() =>
            {
                // Saves the whole model as JSON, but on reload the getter restores only its style
                // fields.
                App.Context.RecordAdd(new EntityRecordItem
                {
                    Property = nameof(SubtitleProperty),
                    Value = JsonConvert.SerializeObject(SubtitleProperty)
                });
                // The lock keeps the delay handler from changing the map while it is serialized.
                lock (_subtitleDelayMapLock)
                {
                    App.Context.RecordAdd(new EntityRecordItem
                    {
                        Property = SubtitleDelayBySidRecordKey,
                        Value = JsonConvert.SerializeObject(_subtitleDelayBySid)
                    });
                }
                
                var item = SubtitleProperty.Item;
                if (item != null)
                {
                    // Only a selected subtitle with a nonzero delay is reported; the delay goes
                    // out as float seconds (2.5 s sends 2.5f), with fid 0 when VideoInfo is null.
                    if (SubtitleProperty.Delay.TotalSeconds != 0)
                    {
                        var box = MTDetail.box_type;
                        var sid = item.sid;
                        var fid = VideoInfo?.fid ?? 0;
                        var delay = (float)SubtitleProperty.Delay.TotalSeconds;
                        // The returned task is not awaited, so the background work ends right
                        // after the call starts.
                        MbpInterface.MovieTV_srt_delayAsync(box, sid, fid, delay);
                    }
                }
            });
        });
        SubtitleOperationCommand = new DelegateCommand<object>(p =>
        {
            // Only the "Position" parameter acts: it leaves positioning mode and tells
            // PlayerViewModel; any other value does nothing.
            if ($"{p}" == "Position")
            {
                IsPosition = false;
                _eventAggregator.GetEvent<MessageSentEvent>()
                    .Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                        new Dictionary<string, object> { ["IsPosition"] = IsPosition }));
            }
        });
        // Captured by the mouse command and kept between events as the last pointer position; it
        // starts at (0,0).
        var point = new Point();
        SubtitleMouseEventCommand = new DelegateCommand<object>(p =>
        {
                // MouseButtonEventArgs derives from MouseEventArgs, so it must be tested first or
                // button presses would fall into the drag branch.
                if (p is MouseButtonEventArgs mouseButtonEvent)
                {
                    // A press in positioning mode sets the drag anchor; outside that mode, Handled
                    // is set to false so the event keeps routing.
                    if (IsPosition)
                        point = mouseButtonEvent.GetPosition(null);
                    else
                        mouseButtonEvent.Handled = false;
                }
                else if (p is MouseEventArgs mouseEvent)
                {
                    if (IsPosition)
                    {
                        if (mouseEvent.LeftButton == MouseButtonState.Pressed)
                        {
                            // Anchor Y minus current Y, so dragging up gives a positive value; for
                            // example, anchor 400 and pointer 380 publishes 20.
                            var margin = point.Y - mouseEvent.GetPosition(null).Y;
                                _eventAggregator.GetEvent<MessageSentEvent>()
                                    .Publish(new KeyDictionary(PrismManager.SubtitleContentView,
                                        new Dictionary<string, object> { ["SubtitleMargin"] = margin }));
                            // Moving the anchor makes each later message carry only the movement
                            // since the previous one, not the total since the press.
                            point = mouseEvent.GetPosition(null);
                        }
                    }
                    else
                    {
                        mouseEvent.Handled = false;
                    }
                }
        });
    }

    /// <summary>
    /// Cached recommended delays for the subtitle and file in _delayItemsKey; null means none
    /// fetched yet.
    /// </summary>
    private List<SubtitleDelayItemModel>? DelayItems { get; set; }

    /// <summary>
    /// Built as "box_sid_fid" when the delay view opens, and stored only after a successful fetch.
    /// </summary>
    private string? _delayItemsKey;

    /// <summary>
    /// Runs once per model reference; UnloadedCommand clears the flag after unhooking.
    /// </summary>
    private void TrySubscribeDelayPersistence()
    {
        if (_subtitleDelayPersistenceSubscribed || _subtitleProperty == null) return;
        _subtitleDelayPersistenceSubscribed = true;
        _subtitleProperty.PropertyChanged += OnSubtitlePropertyDelayChanged;
    }

    private void OnSubtitlePropertyDelayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores every property change except Delay.
        if (e.PropertyName != nameof(SubtitlePropertyModel.Delay)) return;
        var item = _subtitleProperty?.Item;
        // Returns when there is no item or its sid is 0, so clearing Item before resetting Delay
        // keeps the stored delay for that sid.
        if (item is not { sid: not 0 }) return;

        lock (_subtitleDelayMapLock)
        {
            EnsureSubtitleDelayMapLoaded();
            // Rounded to whole seconds with Math.Round's default to-even rule, so 2.5 s is stored
            // as 2 and 3.5 s as 4; the map is saved only on unload.
            _subtitleDelayBySid[item.sid] = (int)Math.Round(_subtitleProperty.Delay.TotalSeconds);
        }
    }

    private void EnsureSubtitleDelayMapLoaded()
    {
        if (_subtitleDelayMapLoaded) return;
        _subtitleDelayMapLoaded = true;
        // Stored entries are written over any in-memory entries with the same sid.
        var raw = App.Context.RecordGet(SubtitleDelayBySidRecordKey);
        if (raw == null) return;
        var map = JsonConvert.DeserializeObject<Dictionary<int, int>>(raw);
        if (map == null) return;
        foreach (var kv in map)
            _subtitleDelayBySid[kv.Key] = kv.Value;
    }

    /// <summary>
    /// A delay saved for the sid wins over the item's own delay; for example, sid 42 saved as 3
    /// gives 3 s even when item.delay is 0.
    /// </summary>
    private void ApplyDelayForSubtitleItem(SubtitleItemModel? item)
    {
        if (item == null || item.sid == 0)
        {
            // No item, or sid 0, means no delay; the Delay handler ignores this reset because
            // there is no usable sid.
            SubtitleProperty.Delay = TimeSpan.Zero;
            return;
        }

        TimeSpan delay;
        lock (_subtitleDelayMapLock)
        {
            EnsureSubtitleDelayMapLoaded();
            if (_subtitleDelayBySid.TryGetValue(item.sid, out var seconds))
                delay = TimeSpan.FromSeconds(seconds);
            else
                delay = TimeSpan.FromSeconds(item.delay);
        }

        // Setting Delay fires the delay handler, which writes the same rounded value back into the
        // map under this sid.
        SubtitleProperty.Delay = delay;
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        // The branches are an else-if chain, so each message triggers only the first matching key
        // in this order; Item, ContentText and Content are handled only by the final branch.
        if (message.Value is { } values)
        {
            // A playback update needs both MTDetail and VideoInfo; Episode is optional.
            if (values.GetValueOrDefault("MTDetail") is MTDetailModel mtDetail &&
                values.GetValueOrDefault("VideoInfo") is QualityItemModel qualityItemModel)
            {
                if (values.GetValueOrDefault("Episode") is EpisodeItem episode)
                {
                    // The old identifiers are read before the new ones are assigned, so this call
                    // must stay ahead of the assignments.
                    var isPlaybackChange = SubtitleTranslateRules.ShouldClearDisplayedSubtitleOnPlaybackChange(
                        MTDetail?.id ?? 0, Episode?.id ?? 0, Episode?.season ?? 0, Episode?.episode ?? 0,
                        mtDetail.id, episode.id, episode.season, episode.episode);
                    MTDetail = mtDetail;
                    VideoInfo = qualityItemModel;
                    Episode = episode;
                    if (isPlaybackChange)
                        ClearDisplayedSubtitle();
                }
                else
                {
                    // With no episode, the new episode fields are passed as 0; the previous
                    // Episode is kept unless the rule reports a change.
                    var isPlaybackChange = SubtitleTranslateRules.ShouldClearDisplayedSubtitleOnPlaybackChange(
                        MTDetail?.id ?? 0, Episode?.id ?? 0, Episode?.season ?? 0, Episode?.episode ?? 0,
                        mtDetail.id, 0, 0, 0);
                    MTDetail = mtDetail;
                    VideoInfo = qualityItemModel;
                    if (isPlaybackChange)
                    {
                        Episode = null;
                        ClearDisplayedSubtitle();
                    }
                }
            }
            else if (values.ContainsKey("ClearDisplayedSubtitle"))
            {
                ClearDisplayedSubtitle();
            }
            else if (values.GetValueOrDefault("TimeChanged") is double time)
            {
                // Lookup needs both a selected item and parsed cues; without them MediaTime is not
                // updated either.
                if (SubtitleProperty.Item != null && SubtitleProperty.Content != null)
                {
                    MediaTime = TimeSpan.FromSeconds(time);
                    // Compare returns -1, 0 or 1, so a sum below zero selects cues with BeginTime
                    // <= t <= EndTime; at media 10 s with Delay 2 s, t is 12 s and the cue 11–13 s
                    // matches, the first in list order winning.
                    var srtModel = SubtitleProperty.Content.FirstOrDefault(x =>
                        TimeSpan.Compare(x.BeginTime, MediaTime + SubtitleProperty.Delay) +
                        TimeSpan.Compare(MediaTime + SubtitleProperty.Delay, x.EndTime) < 0);
                    if (srtModel != null)
                        SubtitleProperty.Text = SubtitleProperty.Item == null ? new SrtModel() : srtModel;
                    else
                        SubtitleProperty.Text = new SrtModel();
                }
            }
            else if (values.GetValueOrDefault("IsFocusMode") is bool isFocusMode)
            {
                IsFocusMode = isFocusMode;
            }
            else if (values.GetValueOrDefault("SubtitleVote") is int vote)
            {
                if (values.GetValueOrDefault("sid") is int sid)
                {
                    // The vote request starts at once and goes to LoadingView as "task"; on Yes,
                    // the returned "request" string is parsed and the out value from
                    // IFHandle.Analyze is shown as Msg in TooltipView.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            MbpInterface.MovieTV_srt_voteAsync(MTDetail.box_type, sid, vote, Episode?.season ?? 0,
                                Episode?.episode ?? 0)
                        }
                    }, ret =>
                    {
                        if (ret.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<CodeMsgModel>(ret.Parameters.GetValue<string>("request"),
                                out var actionType, "");
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                            {
                                { "Msg", actionType }
                            }, null);
                        }
                    });
                }
            }
            else if (values.ContainsKey("SubtitleSwitch"))
            {
                // A string value opens the named subtitle widget; any other value, including null,
                // turns subtitles off in the else branch.
                if (values.GetValueOrDefault("SubtitleSwitch") is string subtitleSwitch)
                {
                    var eventMessage = new Dictionary<string, object>
                    {
                        { "CtrSubtitleWidgets", subtitleSwitch },
                        { "SubtitleProperty", SubtitleProperty },
                        { "BoxType", MTDetail.box_type }
                    };
                    if (values.GetValueOrDefault("SubtitleItem") is SubtitleItemModel subtitleItem)
                        eventMessage["SubtitleItem"] = subtitleItem;
                    // Recommended delays are fetched once per subtitle and file and cached in
                    // DelayItems; later openings send the cached list with the switch message.
                    var delayKey =
                        $"{MTDetail.box_type}_{SubtitleProperty.Item?.sid ?? 0}_{VideoInfo?.fid ?? 0}";
                    // A different box, sid or fid invalidates the cache; for example, key 1_42_8
                    // against a stored 1_42_7 forces a new fetch.
                    if (subtitleSwitch == PrismManager.SubtitleDelayRecommendView && delayKey != _delayItemsKey)
                        DelayItems = null;
                    if (subtitleSwitch == PrismManager.SubtitleDelayRecommendView && DelayItems != null)
                        eventMessage["DelayItems"] = DelayItems;
                    _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.PlayerView, eventMessage));
                    // With nothing cached, the view opens first without a list, and the list
                    // arrives later in a separate message to SubtitleDelayRecommendViewModel.
                    if (subtitleSwitch == PrismManager.SubtitleDelayRecommendView && DelayItems == null)
                    {
                        var task = MbpInterface.MovieTV_srt_delay_listAsync(MTDetail.box_type,
                            SubtitleProperty.Item?.sid ?? 0, VideoInfo?.fid ?? 0);
                        task.ContinueWith(t =>
                        {
                            var result = IFHandle.Analyze<SubtitleDelayLstModel>(t.Result, out _, "");
                            if (result != null)
                            {
                                DelayItems = result.list;
                                // The key is recorded only when the parse succeeds, so a failed
                                // fetch leaves the cache empty and the next opening tries again.
                                _delayItemsKey = delayKey;
                                _eventAggregator.GetEvent<MessageSentEvent>()
                                    .Publish(new KeyDictionary(PrismManager.SubtitleDelayRecommendViewModel,
                                        new Dictionary<string, object>
                                        {
                                            { "DelayItems", DelayItems }
                                        }));
                            }
                        });
                    }else if (subtitleSwitch == PrismManager.SubtitleVoteView)
                    {
                        // Vote data is fetched on every opening and is not cached.
                        if (values.GetValueOrDefault("SubtitleItem") is SubtitleItemModel sItem)
                        {
                            var task = MbpInterface.MovieTV_srt_vote_dataAsync(MTDetail.box_type,
                                sItem.sid, Episode?.season ?? 0,
                                Episode?.episode ?? 0);
                            task.ContinueWith(t =>
                            {
                                var result =
                                    IFHandle.Analyze<List<SubtitleItemVoteDataModel>>(t.Result, out _, "");
                                if (result != null)
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>()
                                        .Publish(new KeyDictionary(PrismManager.SubtitleVoteViewModel,
                                            new Dictionary<string, object>
                                            {
                                                { "VoteData", result }
                                            }));
                                }
                            });
                        }
                    }
                }
                else
                {
                    var pItem = SubtitleProperty.Item;
                    if (pItem != null)
                    {
                        // Deselects the item; only Type 0 items are reported to the server with
                        // "del".
                        pItem.IsSelected = false;
                        if (pItem.Type == 0)
                            MbpInterface.MovieTV_srt_selectAsync(MTDetail.box_type, MTDetail.id, pItem.sid,
                                Episode?.season ?? 0,
                                Episode?.episode ?? 0, "del");
                    }

                    // Item is cleared before Delay, so the delay handler sees no item and keeps
                    // the saved delay for that sid.
                    SubtitleProperty.Item = null;
                    SubtitleProperty.Content = null;
                    SubtitleProperty.ContentText = null;
                    SubtitleProperty.Delay = TimeSpan.Zero;
                    SubtitleProperty.IsTranslated = false;
                }
            }
            else if (values.GetValueOrDefault("Delay") is TimeSpan delay)
            {
                // The message carries an absolute target time; with MediaTime at 100 s and a
                // target of 103 s, Delay becomes 3 s.
                SubtitleProperty.Delay = delay - MediaTime;
            }
            else if (values.ContainsKey("Position"))
            {
                // Turns on positioning mode, which lets the mouse command drag the subtitle until
                // "Position" arrives through SubtitleOperationCommand.
                IsPosition = true;
                _eventAggregator.GetEvent<MessageSentEvent>()
                    .Publish(new KeyDictionary(PrismManager.PlayerViewModel,
                        new Dictionary<string, object> { ["IsPosition"] = IsPosition }));
            }
            else
            {
                    // A value of the wrong type becomes null through the as-cast, and the delay
                    // step below then resets Delay to zero.
                    if (values.ContainsKey("Item")) SubtitleProperty.Item = values["Item"] as SubtitleItemModel;

                    if (values.ContainsKey("ContentText")) SubtitleProperty.ContentText = values["ContentText"] as string;

                    if (values.ContainsKey("Content"))
                        SubtitleProperty.Content = values["Content"] as List<SrtModel>;
                    // Runs after Item is set, so the delay is looked up and recorded for the new
                    // item's sid.
                    if (values.ContainsKey("Item")) ApplyDelayForSubtitleItem(SubtitleProperty.Item);
                }
        }
    }

    private void ClearDisplayedSubtitle()
    {
        // Item is cleared first so the Delay reset that follows is not written into the per-sid
        // map.
        SubtitleProperty.Item = null;
        SubtitleProperty.ContentText = null;
        SubtitleProperty.Delay = TimeSpan.Zero;
        SubtitleProperty.IsTranslated = false;
        SubtitleProperty.Content = null;
    }

    private void SubtitleContentChanged(List<SrtModel>? content)
    {
        // Non-null content shows the subtitle control widget with the shared model; null hides the
        // widget and blanks the displayed text.
        if (content != null)
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerView,
                    new Dictionary<string, object>
                    {
                        { "CtrSubtitleWidgets", PrismManager.SubtitleControlView },
                        { "SubtitleProperty", SubtitleProperty }
                    }));
        else
        {
            _eventAggregator.GetEvent<MessageSentEvent>()
                .Publish(new KeyDictionary(PrismManager.PlayerView,
                    new Dictionary<string, object> { ["CtrSubtitleWidgets"] = null }));

            SubtitleProperty.Text = new SrtModel();
        }
    }

    /// <summary>
    /// Created in the constructor; the setters are public, so a replacement swaps the handler the
    /// view is bound to.
    /// </summary>
    public DelegateCommand<object> UnloadedCommand { get; set; }

    public DelegateCommand<object> SubtitleOperationCommand { get; set; }

    public DelegateCommand<object> SubtitleMouseEventCommand { get; set; }
}
