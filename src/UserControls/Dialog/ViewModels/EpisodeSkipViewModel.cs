/*
 * Lets the user choose a start point and an end point for an episode from two lists of video
 * thumbnails, and submits the chosen point through MbpInterface. OnDialogOpened reads the skip
 * setting from App.Context and takes the detail, episode and quality models from the dialog
 * parameters. It fetches the episode title when none is passed, then fills both thumbnail lists
 * through ThumbLoad. Each list keeps its selection in IndexStart or IndexEnd; commands move that
 * index and publish it on MessageSentEvent under the EpisodeSkipView key. Messages keyed to this
 * view model ask for more thumbnails, and OnClose saves the enable flag and sends a mark and a
 * vote request for the active tab before closing.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism's dialog service drives it: OnDialogOpened receives the
    /// parameters, and raising RequestClose ends the dialog with a ButtonResult.
    /// </summary>
    internal class EpisodeSkipViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Shared by both wheel commands, so a step of one list never interleaves with a step of
        /// the other.
        /// </summary>
        private readonly object monitor = new();

        #region 属性字段
        private MTDetailModel _mTDetail;
        public MTDetailModel MTDetail
        {
            get { return _mTDetail; }
            set { SetProperty(ref _mTDetail, value); }
        }

        public QualityItemModel _videoInfo;
        public QualityItemModel VideoInfo
        {
            get { return _videoInfo; }
            set { SetProperty(ref _videoInfo, value); }
        }

        private EpisodeItem _episode;
        public EpisodeItem Episode
        {
            get { return _episode; }
            set { SetProperty(ref _episode, value); }
        }

        private EpisodeTitleModel _episodeTitle;
        public EpisodeTitleModel EpisodeTitle
        {
            get { return _episodeTitle; }
            set { SetProperty(ref _episodeTitle, value); }
        }

        /// <summary>
        /// Positions of the selected thumbnail in ThumbStart.thumbs and ThumbEnd.thumbs. ThumbLoad
        /// sets them, the commands move them, and each change is published to the view key. They
        /// are plain auto-properties, so setting them raises no change notification.
        /// </summary>
        public int IndexStart { get; set; }
        public int IndexEnd { get; set; }
        /// <summary>
        /// Mirrors the "EpisodeSkip" record in App.Context. OnClose writes it back and submits a
        /// point only while it is true.
        /// </summary>
        private bool _isSkipEnable;
        public bool IsSkipEnable
        {
            get { return _isSkipEnable; }
            set { SetProperty(ref _isSkipEnable, value); }
        }

        private int _tabIndex;
        public int TabIndex
        {
            get { return _tabIndex; }
            set { SetProperty(ref _tabIndex, value); }
        }

        /// <summary>
        /// Set by ThumbLoad when the first batch covers the saved point and all top-list points. It
        /// is cleared once a "StartMore" message has loaded the larger batch.
        /// </summary>
        private bool _isStartMore;
        public bool IsStartMore
        {
            get { return _isStartMore; }
            set { SetProperty(ref _isStartMore, value); }
        }

        private bool _isEndMore;
        public bool IsEndMore
        {
            get { return _isEndMore; }
            set { SetProperty(ref _isEndMore, value); }
        }

        /// <summary>
        /// Starts from start_is_multi. When true, OnClose sends episode 0 to the mark request
        /// instead of the current episode.
        /// </summary>
        private bool _isApplyStartToAll;
        public bool IsApplyStartToAll
        {
            get { return _isApplyStartToAll; }
            set { SetProperty(ref _isApplyStartToAll, value); }
        }

        private bool _isApplyEndToAll;
        public bool IsApplyEndToAll
        {
            get { return _isApplyEndToAll; }
            set { SetProperty(ref _isApplyEndToAll, value); }
        }

        private VideoThumbsModel _thumbsStart;
        /// <summary>
        /// Start thumbnail model. Its thumbs collection is what the start command,
        /// OnMessageReceived and OnClose read.
        /// </summary>
        public VideoThumbsModel ThumbStart
        {
            get { return _thumbsStart; }
            set { SetProperty(ref _thumbsStart, value); }
        }

        private VideoThumbsModel _thumbsEnd;
        public VideoThumbsModel ThumbEnd
        {
            get { return _thumbsEnd; }
            set { SetProperty(ref _thumbsEnd, value); }
        }
        /// <summary>
        /// Last tab reported by TCSelectionChangedCommand, or 1 when opened with "EndSkip". OnClose
        /// uses it when TabIndex is neither 0 nor 1.
        /// </summary>
        private int _tabSelection;
        #endregion
        public EpisodeSkipViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // The false argument means the aggregator keeps only a weak reference to the handler.
            // The filter passes only messages whose Key equals PrismManager.EpisodeSkipViewModel.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (message) => message.Key.Equals(PrismManager.EpisodeSkipViewModel));
            CloseCommand = new DelegateCommand<object>(OnClose);
            // Takes either a mouse wheel event or a string. A negative delta or "Forward" steps
            // toward index 0, and anything else steps toward the end, clamped to the list. With 10
            // thumbs and IndexStart at 9, a positive delta leaves it at 9.
            StartListViewWheelCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    ObservableCollection<ThumbsItem> thumbs = ThumbStart?.thumbs;
                    // With no list loaded or an empty list, there is nothing to step, and the
                    // indexer below would fail.
                    if (thumbs == null || thumbs.Count <= 0)
                        return;
                    if (p is MouseWheelEventArgs e)
                    {
                        if (e.Delta < 0)
                        {
                            if (IndexStart > 0)
                                IndexStart--;
                        }
                        else
                        {
                            if (IndexStart < thumbs.Count - 1)
                                IndexStart++;
                        }
                    }
                    else if (p is string value)
                    {
                        if (value.Equals("Forward"))
                        {
                            if (IndexStart > 0)
                                IndexStart--;
                        }
                        else
                        {
                            if (IndexStart < thumbs.Count - 1)
                                IndexStart++;
                        }
                    }
                    // Checked again because IndexStart is also set by ThumbLoad and may not fit
                    // the current list.
                    if (IndexStart >= 0 && IndexStart < thumbs.Count)
                    {
                        foreach (var item in thumbs)
                        {
                            // Only the thumbnail at IndexStart stays selected. OnClose later reads
                            // the selected item, not the index.
                            item.IsSelected = item == thumbs[IndexStart];
                        }
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "Start", IndexStart } }));
                    }
                }
            });

            // Same stepping and clamping as the start command, applied to IndexEnd and ThumbEnd
            // and published under "End".
            EndListViewWheelCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    ObservableCollection<ThumbsItem> thumbs = ThumbEnd?.thumbs;
                    if (thumbs == null || thumbs.Count <= 0)
                        return;
                    if (p is MouseWheelEventArgs e)
                    {
                        if (e.Delta < 0)
                        {
                            if (IndexEnd > 0)
                                IndexEnd--;
                        }
                        else
                        {
                            if (IndexEnd < thumbs.Count - 1)
                                IndexEnd++;
                        }
                    }
                    else if (p is string value)
                    {
                        if (value.Equals("Forward"))
                        {
                            if (IndexEnd > 0)
                                IndexEnd--;
                        }
                        else
                        {
                            if (IndexEnd < thumbs.Count - 1)
                                IndexEnd++;
                        }
                    }
                    if (IndexEnd >= 0 && IndexEnd < thumbs.Count)
                    {
                        foreach (var item in thumbs)
                        {
                            item.IsSelected = item == thumbs[IndexEnd];
                        }
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "End", IndexEnd } }));
                    }
                }
            });
            TCSelectionChangedCommand = new DelegateCommand<object>(async p =>
            {
                // SelectionChanged bubbles up from inner selectors such as list views. Checking
                // that Source is a TabControl keeps only real tab switches.
                if (p is SelectionChangedEventArgs e && e.Source is TabControl tab)
                {
                    // Waits 500 ms before reading SelectedIndex, then republishes the current
                    // index of the tab's list.
                    await Task.Delay(500);
                    _tabSelection = tab.SelectedIndex;
                    // Tab 0 is the start list; any other index republishes the end index.
                    if (tab.SelectedIndex == 0)
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "Start", IndexStart } }));
                    }
                    else
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "End", IndexEnd } }));
                    }
                }
            });
        }

        /// <summary>
        /// A "StartMore" or "EndMore" key in the message value fetches the 360 batch through the
        /// loading dialog. If both keys are present, only "StartMore" is handled.
        /// </summary>
        private void OnMessageReceived(KeyDictionary message)
        {
            var param = message.Value;
            if (param != null)
            {
                if (param.ContainsKey("StartMore"))
                {
                    // The request task starts here and is handed to LoadingView. The callback
                    // reads the response text from the "request" parameter only when the result is
                    // Yes.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "start", 360) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IsStartMore = false;
                            var str = args.Parameters.GetValue<string>("request");
                            var t = IFHandle.Analyze<VideoThumbsModel>(str, out var _);
                            if (t != null && t.thumbs != null)
                            {
                                // New thumbnails are appended after the existing ones, with start
                                // copied from seconds as in ThumbLoad. Appending shifts no earlier
                                // position, so IndexStart and the selection stay valid. Nothing is
                                // added if no start list was loaded.
                                if (ThumbStart?.thumbs != null)
                                {
                                    foreach (var item in t.thumbs)
                                    {
                                        item.start = item.seconds;
                                    }
                                    ThumbStart.thumbs.AddRange(t.thumbs);
                                }
                            }
                        }
                    });
                }
                else if (param.ContainsKey("EndMore"))
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "end", 360) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IsEndMore = false;
                            var str = args.Parameters.GetValue<string>("request");
                            var t = IFHandle.Analyze<VideoThumbsModel>(str, out var _);
                            if (t != null && t.thumbs != null)
                            {
                                // End offsets count back from the last thumbnail of the existing
                                // list. With a last seconds of 1500, an extra thumbnail at 1320
                                // gets end 180.
                                var thumbs = ThumbEnd?.thumbs;
                                if (thumbs != null && thumbs.Count > 0)
                                {
                                    var seconds = thumbs.Last().seconds;
                                    foreach (var item in t.thumbs)
                                    {
                                        item.end = seconds - item.seconds;
                                    }
                                    var list = thumbs.ToList();
                                    // The new batch goes in front and shifts every existing
                                    // position. IndexEnd is therefore recomputed from the item
                                    // that is still selected, and falls back to 0 when none is.
                                    // The collection is replaced by a new instance rather than
                                    // appended to.
                                    list.InsertRange(0, t.thumbs);
                                    ThumbEnd.thumbs = new ObservableCollection<ThumbsItem>(list);
                                    IndexEnd = list.FindIndex(x => x.IsSelected);
                                    if (IndexEnd < 0)
                                        IndexEnd = 0;
                                    // Publishes the recomputed index under "End".
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "End", IndexEnd } }));
                                }
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// These are IDialogAware members. CanCloseDialog always allows closing, and OnDialogClosed
        /// does nothing.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult>? RequestClose;
        public DelegateCommand<object>? CloseCommand { get; set; }
        public DelegateCommand<object>? StartListViewWheelCommand { get; set; }
        public DelegateCommand<object>? EndListViewWheelCommand { get; set; }
        public DelegateCommand<object>? TCSelectionChangedCommand { get; set; }
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Declared async void because the interface method returns void, so the dialog service
        /// does not wait for the loads awaited here.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing record counts as enabled, and only a stored value that parses to false
            // disables skipping. bool.Parse throws on any text other than true or false, ignoring
            // case and surrounding whitespace.
            var skip = App.Context.RecordGet("EpisodeSkip");
            if (skip != null && !bool.Parse(skip))
            {
                IsSkipEnable = false;
            }
            else
            {
                IsSkipEnable = true;
            }
            // MTDetail, Episode and VideoInfo must all be present with these types. Otherwise
            // nothing is assigned and both lists stay empty.
            if (parameters.GetValue<object>("MTDetail") is MTDetailModel model)
            {
                if (parameters.GetValue<object>("Episode") is EpisodeItem episode)
                {
                    if (parameters.GetValue<object>("VideoInfo") is QualityItemModel quality)
                    {
                        MTDetail = model;
                        Episode = episode;
                        VideoInfo = quality;
                        // A passed EpisodeTitle avoids a request. Otherwise it is fetched by id,
                        // season and episode, and if the response does not parse, no thumbnails
                        // are loaded.
                        if (parameters.GetValue<object>("EpisodeTitle") is EpisodeTitleModel title)
                        {
                            EpisodeTitle = title;
                        }
                        else
                        {
                            var str = await MbpInterface.TV_episode_title_getAsync(model.id, episode.season, episode.episode);
                            var t = IFHandle.Analyze<EpisodeTitleModel>(str, out var _);
                            if (t != null)
                            {
                                EpisodeTitle = t;
                            }
                        }
                        if (EpisodeTitle != null)
                        {
                            IsApplyStartToAll = EpisodeTitle.start_is_multi == 1;
                            IsApplyEndToAll = EpisodeTitle.end_is_multi == 1;
                            // The mere presence of "EndSkip", whatever its value, opens the end
                            // tab.
                            if (parameters.ContainsKey("EndSkip"))
                            {
                                TabIndex = 1;
                                _tabSelection = 1;
                            }
                            // The end load is started first and awaited. ThumbLoad(true) is not
                            // awaited; its work runs inside the loading dialog's callback.
                            var endThumbsTask = ThumbLoad(false);
                            ThumbLoad(true);
                            await endThumbsTask;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the 180 batch for one list and fills position fields: start equals seconds, and
        /// end is the last seconds minus seconds. It copies top-list totals onto matching
        /// thumbnails, marks the highest positive total as Choose, then selects the saved point,
        /// else the chosen one, and publishes that index.
        /// </summary>
        private async Task ThumbLoad(bool isStart = true)
        {
            if (isStart)
            {
                // The start list is fetched through LoadingView and processed in its callback,
                // while the end list below is awaited directly without a dialog.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "start", 180) } }, async args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var str = args.Parameters.GetValue<string>("request");
                        var t = IFHandle.Analyze<VideoThumbsModel>(str, out var _);
                        if (t != null)
                        {
                            if (t.thumbs != null && t.thumbs.Count > 0)
                            {
                                ThumbStart = t;
                                foreach (var item in t.thumbs)
                                {
                                    item.start = item.seconds;
                                }
                                // Take a last start of 175 and a saved start of 90, with no
                                // top-list entry beyond 175. The batch covers everything, so only
                                // IsStartMore is set. A saved start of 200 instead fetches the 360
                                // batch at once and appends it.
                                if (EpisodeTitle.start <= t.thumbs.Last().start && EpisodeTitle.start_top_list?.Any(x => x.start > t.thumbs.Last().start) != true)
                                {
                                    IsStartMore = true;
                                }
                                else
                                {
                                    str = await MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "start", 360);
                                    var t2 = IFHandle.Analyze<VideoThumbsModel>(str, out _);
                                    if (t2 != null && t2.thumbs != null)
                                    {
                                        foreach (var item in t2.thumbs)
                                        {
                                            item.start = item.seconds;
                                        }
                                        t.thumbs.AddRange(t2.thumbs);
                                    }
                                }
                                if (EpisodeTitle.start_top_list != null)
                                {
                                    // Copies vote totals onto thumbnails whose start equals a
                                    // top-list start. IntersectBy yields at most one thumbnail per
                                    // distinct start, and First takes the first matching top-list
                                    // entry.
                                    foreach (var item in t.thumbs.IntersectBy(EpisodeTitle.start_top_list.Select(ex => ex.start), x => x.start).ToList())
                                    {
                                        item.total = EpisodeTitle.start_top_list.First(x => x.start == item.start).total;
                                    }
                                }
                                // MaxBy returns the first thumbnail with the highest total. Choose
                                // is set only when that total is positive, so without votes
                                // nothing is chosen.
                                var tMax = t.thumbs.MaxBy(x => x.total);
                                if (tMax != null && tMax.total > 0)
                                {
                                    tMax.Choose = true;
                                }
                                // A saved start takes precedence. If it matches no thumbnail, or
                                // none is saved, the chosen thumbnail is used; if neither exists,
                                // IndexStart keeps its previous value.
                                if (EpisodeTitle.start > 0)
                                {
                                    var ti = t.thumbs.FirstOrDefault(x => x.start == EpisodeTitle.start);
                                    if (ti != null)
                                    {
                                        IndexStart = t.thumbs.IndexOf(ti);
                                    }
                                    else
                                    {
                                        var ti2 = t.thumbs.FirstOrDefault(x => x.Choose);
                                        if (ti2 != null)
                                            IndexStart = t.thumbs.IndexOf(ti2);
                                    }
                                }
                                else
                                {
                                    var ti = t.thumbs.FirstOrDefault(x => x.Choose);
                                    if (ti != null)
                                        IndexStart = t.thumbs.IndexOf(ti);
                                }
                                // Marks and publishes the initial start selection.
                                if (IndexStart >= 0 && IndexStart < t.thumbs.Count)
                                {
                                    t.thumbs[IndexStart].IsSelected = true;
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "Start", IndexStart } }));
                                }
                            }
                        }
                    }
                });
            }
            else
            {
                // The end list goes through the same steps, but its offsets count back from the
                // last thumbnail. With a last seconds of 1400, a thumbnail at 1250 gets end 150
                // and the last one gets 0.
                var str = await MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "end", 180);
                var t = IFHandle.Analyze<VideoThumbsModel>(str, out var _);
                if (t != null)
                {
                    if (t.thumbs != null && t.thumbs.Count > 0)
                    {
                        ThumbEnd = t;
                        var seconds = t.thumbs.Last().seconds;
                        foreach (var item in t.thumbs)
                        {
                            item.end = seconds - item.seconds;
                        }
                        // Compared against the first thumbnail's end. If the saved end and every
                        // top-list end are within it, the batch suffices and IsEndMore is set;
                        // otherwise the 360 batch is put in front.
                        if (EpisodeTitle.end <= t.thumbs.First().end && EpisodeTitle.end_top_list?.Any(x => x.end > t.thumbs.First().end) != true)
                        {
                            IsEndMore = true;
                        }
                        else
                        {
                            str = await MbpInterface.Video_thumbs_v2Async(VideoInfo.fid, "end", 360);
                            var t2 = IFHandle.Analyze<VideoThumbsModel>(str, out var _);
                            if (t2 != null && t2.thumbs != null)
                            {
                                foreach (var item in t2.thumbs)
                                {
                                    item.end = seconds - item.seconds;
                                }
                                var list = t.thumbs.ToList();
                                list.InsertRange(0, t2.thumbs);
                                // t is the same object as ThumbEnd, so t.thumbs now refers to this
                                // combined collection and the steps below cover all items.
                                ThumbEnd.thumbs = new ObservableCollection<ThumbsItem>(list);
                            }
                        }
                        if (EpisodeTitle.end_top_list != null)
                        {
                            // Totals are matched on end offsets, as the start list matches on
                            // start.
                            foreach (var item in t.thumbs.IntersectBy(EpisodeTitle.end_top_list.Select(item => item.end), x => x.end).ToList())
                            {
                                item.total = EpisodeTitle.end_top_list.First(x => x.end == item.end).total;
                            }
                        }
                        var tMax = t.thumbs.MaxBy(x => x.total);
                        if (tMax != null && tMax.total > 0)
                        {
                            tMax.Choose = true;
                        }
                        // Unlike the start list, a missing saved and chosen end falls back to the
                        // last thumbnail. With 12 thumbnails, that is index 11.
                        if (EpisodeTitle.end > 0)
                        {
                            var ti = t.thumbs.FirstOrDefault(x => x.end == EpisodeTitle.end);
                            if (ti != null)
                            {
                                IndexEnd = t.thumbs.IndexOf(ti);
                            }
                            else
                            {
                                var ti2 = t.thumbs.FirstOrDefault(x => x.Choose);
                                if (ti2 != null)
                                    IndexEnd = t.thumbs.IndexOf(ti2);
                                else
                                    IndexEnd = t.thumbs.Count - 1;
                            }
                        }
                        else
                        {
                            var ti = t.thumbs.FirstOrDefault(x => x.Choose);
                            if (ti != null)
                                IndexEnd = t.thumbs.IndexOf(ti);
                            else
                                IndexEnd = t.thumbs.Count - 1;
                        }
                        if (IndexEnd >= 0 && IndexEnd < t.thumbs.Count)
                        {
                            t.thumbs[IndexEnd].IsSelected = true;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.EpisodeSkipView, new() { { "End", IndexEnd } }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A "Close" parameter closes with No and saves nothing. Any other parameter first saves
        /// the enable flag, then submits the point for the current tab, or closes with No when
        /// skipping is disabled.
        /// </summary>
        private void OnClose(object p)
        {
            if (p.Equals("Close"))
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                return;
            }

            App.Context.RecordAdd(new EntityRecordItem() { Property = "EpisodeSkip", Value = $"{IsSkipEnable}" });
            var tab = TabIndex;
            // A TabIndex outside 0 and 1 falls back to the last tab the TabControl reported.
            if (tab != 0 && tab != 1)
                tab = _tabSelection;
            if (IsSkipEnable)
            {
                if (tab == 0)
                {
                    // Submits the selected thumbnail's seconds as the start, with -1 for the end.
                    // If nothing is selected, the method returns and the dialog stays open.
                    var thumb = ThumbStart?.thumbs?.FirstOrDefault(x => x.IsSelected);
                    if (thumb == null)
                        return;
                    var start = thumb.seconds;
                    var isAll = IsApplyStartToAll;
                    if (EpisodeTitle != null)
                        EpisodeTitle.start_is_multi = isAll ? 1 : 0;
                    // Both tasks start at once and go to LoadingView as an array. The mark request
                    // uses episode 0 when applying to all, while the vote always uses the current
                    // episode. The dialog closes with Yes only when LoadingView reports Yes.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", new Task<string>[]{
                MbpInterface.TV_episode_title_markAsync(MTDetail.id,Episode.season,isAll?0:Episode.episode,start,-1L,"add"),
                MbpInterface.TV_episode_title_voteAsync(MTDetail.id,Episode.season,Episode.episode,start,-1L)
                }
                } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                    }
                });

                }
                else
                {
                    // End submission sends -1 for the start and the selected thumbnail's end
                    // offset, not its seconds.
                    var thumb = ThumbEnd?.thumbs?.FirstOrDefault(x => x.IsSelected);
                if (thumb == null)
                    return;
                var end = thumb.end;
                var isAll = IsApplyEndToAll;
                if (EpisodeTitle != null)
                    EpisodeTitle.end_is_multi = isAll ? 1 : 0;
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", new Task<string>[]{
                MbpInterface.TV_episode_title_markAsync(MTDetail.id,Episode.season,isAll?0:Episode.episode,-1L,end,"add"),
                MbpInterface.TV_episode_title_voteAsync(MTDetail.id,Episode.season,Episode.episode,-1L,end)
                }
            } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                }
            });
            }
            }
            else
                {
                // With skipping disabled, the flag is already saved, and the dialog closes with No
                // without sending any request.
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            }
        }
    }
}
