/*
 * Drives a horizontal strip of one-second delay values centred on the subtitle's current delay, so
 * the user can step the delay earlier or later with the wheel or buttons. A SubtitleProperty
 * message rebuilds the strip, a DelayItems message attaches per-delay totals to matching entries,
 * and the ListView's Loaded event hands over its inner ScrollViewer. The selected entry is taken
 * at index HorizontalOffsetSeconds / 60 + 5, so the offset field, the strip contents and the
 * scroll position must change together. Each step writes the selected delay back to
 * SubtitleProperty.Delay.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleDelayRecommendViewModel : BindableBase
{

    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    public SubtitlePropertyModel SubtitleProperty { get; set; }
    /// <summary>
    /// Null until the list's Loaded command runs; the wheel command copes with that by skipping the
    /// scroll, while the offset still advances.
    /// </summary>
    public ScrollViewer SVSeconds { get; set; }
    /// <summary>
    /// Last received totals, kept so that entries the wheel command adds later can be filled in
    /// too.
    /// </summary>
    public List<SubtitleDelayItemModel> DelayItems { get; set; }
    /// <summary>
    /// Scroll position in viewer units; dividing by 60 gives the number of entries scrolled past,
    /// and 5 more reaches the selected entry.
    /// </summary>
    private double HorizontalOffsetSeconds;
    private ObservableCollection<SubtitleDelayItemModel> _seconds;

    public ObservableCollection<SubtitleDelayItemModel> Seconds
    {
        get => _seconds;
        set { SetProperty(ref _seconds, value); }
    }
    public SubtitleDelayRecommendViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, spk =>
            {
                return spk.Key.Equals(PrismManager.SubtitleDelayRecommendViewModel);
            });
            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object> { { "SubtitleSwitch", p } }));
            });
            // Covers the case where the strip already exists when the list loads: an offset of 300
            // scrolls past 5 entries, and index 10 is the middle of the 21 built in
            // OnMessageReceived.
            LstSecondsLoadedCommand = new DelegateCommand<object>((p) =>
            {
                if (p is System.Windows.RoutedEventArgs e)
                {
                    if (e.Source is ListView listView)
                    {
                        var scrollViewer = UIHelper.FindChildren<ScrollViewer>(listView).FirstOrDefault();
                        if (scrollViewer != null)
                        {
                            SVSeconds = scrollViewer;
                            if (Seconds != null)
                            {
                                HorizontalOffsetSeconds = 5 * 60;
                                Seconds[10].IsSelected = true;
                                SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                            }
                        }
                    }
                }
            });
            // Local lock object captured by the command, so each step that inserts into Seconds
            // and then indexes it runs as one step.
            var monitor = new object();
            StartListViewWheelCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    if (Seconds != null)
                    {
                        if (p is System.Windows.Input.MouseWheelEventArgs e)
                        {
                            // Stepping earlier inserts one second below the first entry without
                            // moving the offset, so the fixed index now lands one second lower;
                            // e.g. strip -7..13 at offset 300 selects 3, and after inserting -8
                            // index 10 holds 2.
                            if (e.Delta < 0)
                            {
                                Seconds.Insert(0, new SubtitleDelayItemModel { delay = Seconds.First().delay - 1 });
                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                var item = DelayItems?.FirstOrDefault(x => x.delay == Seconds.First().delay);
                                if (item != null)
                                {
                                    Seconds.First().total = item.total;
                                }
                            }
                            else
                            {
                                // Stepping later appends one second above the last entry and moves
                                // the offset by one entry width; from -7..13 at 300, the strip
                                // becomes -7..14 and offset 360 selects index 11, delay 4.
                                Seconds.Add(new SubtitleDelayItemModel { delay = Seconds.Last().delay + 1 });
                                HorizontalOffsetSeconds = unchecked(HorizontalOffsetSeconds + 60);
                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                SVSeconds?.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                                var item = DelayItems?.FirstOrDefault(x => x.delay == Seconds.Last().delay);
                                if (item != null)
                                {
                                    Seconds.Last().total = item.total;
                                }
                            }
                        }
                        else if (p is string str)
                        {
                            if (str.Equals("Forward"))
                            {
                                Seconds.Insert(0, new SubtitleDelayItemModel { delay = Seconds.First().delay - 1 });
                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                var item = DelayItems?.FirstOrDefault(x => x.delay == Seconds.First().delay);
                                if (item != null)
                                {
                                    Seconds.First().total = item.total;
                                }
                            }
                            else
                            {
                                Seconds.Add(new SubtitleDelayItemModel { delay = Seconds.Last().delay + 1 });
                                HorizontalOffsetSeconds = unchecked(HorizontalOffsetSeconds + 60);
                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                SVSeconds?.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                                var item = DelayItems?.FirstOrDefault(x => x.delay == Seconds.Last().delay);
                                if (item != null)
                                {
                                    Seconds.Last().total = item.total;
                                }
                            }
                        }
                        // Runs for every parameter type, so an argument that is neither wheel args
                        // nor a string just rewrites the current selection's delay.
                        if (SubtitleProperty != null)
                        {
                            SubtitleProperty.Delay = TimeSpan.FromSeconds(Seconds[(int)HorizontalOffsetSeconds / 60 + 5].delay);
                        }
                    }
                }
            });
        }

    }

    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value != null)
        {
            if (message.Value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitle)
            {
                SubtitleProperty = subtitle;
                // Delay is truncated to whole seconds and 21 entries are built from 10 below to 10
                // above it, so index 10 is the current delay; e.g. 3.7 s gives -7..13.
                Seconds = new ObservableCollection<SubtitleDelayItemModel>(Enumerable.Range((int)SubtitleProperty.Delay.TotalSeconds - 10, 21).Select(second => new SubtitleDelayItemModel { delay = second }).ToList());
                if (SVSeconds != null)
                {
                    // The offset is set, not added to, so index 300 / 60 + 5 = 10 is the middle
                    // of the rebuilt strip whatever the earlier scroll.
                    HorizontalOffsetSeconds = 5 * 60;
                    Seconds[10].IsSelected = true;
                    SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                }
            }
            else if (message.Value.GetValueOrDefault("DelayItems") is List<SubtitleDelayItemModel> items)
            {
                DelayItems = items;
                if (Seconds != null)
                {
                    // Totals are copied only onto entries already in the strip; delays outside it
                    // are filled in when the wheel command later adds them.
                    foreach (var item in DelayItems)
                    {
                        var find = Seconds.FirstOrDefault(x => x.delay == item.delay);
                        if (find != null)
                        {
                            find.total = item.total;
                        }
                    }
                }
            }
        }
    }

    public DelegateCommand<object> UnloadedCommand { get; set; }
    public DelegateCommand<object> LstSecondsLoadedCommand { get; set; }
    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
    public DelegateCommand<object> StartListViewWheelCommand { get; set; }
}
