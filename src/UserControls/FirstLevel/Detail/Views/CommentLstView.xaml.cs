/*
 * Scrolls the comment list when another component publishes a MessageSentEvent keyed to
 * CommentLstView. The subscription runs on the publisher's thread, and the event keeps only a weak
 * reference to the handler.
 */
using Prism.Events;
using System.Windows.Controls;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views;

public partial class CommentLstView : UserControl
{
    private readonly IEventAggregator _eventAggregator;

    public CommentLstView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;

        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.CommentLstView));
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        var value = message.Value;
        if (value is not null)
        {
            // Only an int under "LstCommentOffset" is acted on; other values are ignored, and so
            // is a list with no ScrollViewer inside.
            if (value.GetValueOrDefault("LstCommentOffset") is int offset)
            {
                UIHelper.FindChildren<ScrollViewer>(LstComment).FirstOrDefault()?.ScrollToVerticalOffset(offset);
            }
        }
    }
}
