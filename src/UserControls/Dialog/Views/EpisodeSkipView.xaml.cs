/*
 * Code-behind that keeps two pairs of horizontal lists scrolled to a chosen index and turns two
 * button clicks into messages. Incoming messages are filtered to this view's key and carry either
 * a Start or an End index. The handler stores that index and scrolls the matching pair, with
 * thumbnails at 300 units per index and seconds at 40. The scroll viewers inside the four lists
 * are looked up lazily and cached. The buttons publish keyed messages over the same event.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;

public partial class EpisodeSkipView : UserControl
{
    private readonly IEventAggregator _eventAggregator;
    public int IndexStart { get; set; }
    public int IndexEnd { get; set; }

    private HandyControl.Controls.ScrollViewer? _sVThumbsStart;
    public HandyControl.Controls.ScrollViewer? SVThumbsStart
    {
        // The viewer is searched among the list's children on first read. If none is found,
        // FirstOrDefault yields null, nothing is cached, and the next read searches again.
        get => _sVThumbsStart ??= LstThumbsStart.FindChildren<HandyControl.Controls.ScrollViewer>().FirstOrDefault();
        set => _sVThumbsStart = value;
    }

    private HandyControl.Controls.ScrollViewer? _sVSecondsStart;
    public HandyControl.Controls.ScrollViewer? SVSecondsStart
    {
        get => _sVSecondsStart ??= LstSecondsStart.FindChildren<HandyControl.Controls.ScrollViewer>().FirstOrDefault();
        set => _sVSecondsStart = value;
    }
    private HandyControl.Controls.ScrollViewer? _sVThumbsEnd;
    public HandyControl.Controls.ScrollViewer? SVThumbsEnd
    {
        get => _sVThumbsEnd ??= LstThumbsEnd.FindChildren<HandyControl.Controls.ScrollViewer>().FirstOrDefault();
        set => _sVThumbsEnd = value;
    }
    private HandyControl.Controls.ScrollViewer? _sVSecondsEnd;
    public HandyControl.Controls.ScrollViewer? SVSecondsEnd
    {
        get => _sVSecondsEnd ??= LstSecondsEnd.FindChildren<HandyControl.Controls.ScrollViewer>().FirstOrDefault();
        set => _sVSecondsEnd = value;
    }
    public EpisodeSkipView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Only messages whose Key equals PrismManager.EpisodeSkipView reach the handler.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, filter: msg => msg.Key.Equals(PrismManager.EpisodeSkipView));
    }
    private void OnMessageReceived(KeyDictionary message)
    {
        var values = message.Value;
        if (values == null) return;

        // Start is tested first, so a payload with both keys updates only the start pair. A
        // non-int value keeps the stored index but still rescrolls to it.
        if (values.ContainsKey("Start"))
        {
            var value = values.GetValueOrDefault("Start");
            if (value is int index)
            {
                IndexStart = index;
            }
            ScrollWheel();
        }
        else if (values.ContainsKey("End"))
        {
            var value = values.GetValueOrDefault("End");
            if (value is int index)
            {
                IndexEnd = index;
            }
            ScrollWheel(false);
        }
    }
    private void ScrollWheel(bool isStart = true)
    {
        if (isStart)
        {
            if (SVThumbsStart != null && SVSecondsStart != null)
            {
                // Offsets grow linearly with the index: index 3 scrolls the thumbnails to 900 and
                // the seconds to 120. If either viewer is missing, neither of them scrolls.
                SVThumbsStart.ScrollToHorizontalOffset(IndexStart * 300);
                SVSecondsStart.ScrollToHorizontalOffset(IndexStart * 40);
            }
        }
        else if (SVThumbsEnd != null && SVSecondsEnd != null)
        {
            SVThumbsEnd.ScrollToHorizontalOffset(IndexEnd * 300);
            SVSecondsEnd.ScrollToHorizontalOffset(IndexEnd * 40);
        }
    }
    private void BtnStartMore_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The payload holds only the StartMore key with a null value and is addressed to
        // PrismManager.EpisodeSkipViewModel.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.EpisodeSkipViewModel, new() { { "StartMore", null } }));
    }
    private void BtnEndMore_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same as the start button, but with the EndMore key.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.EpisodeSkipViewModel, new() { { "EndMore", null } }));
    }
}
