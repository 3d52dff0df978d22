/*
 * Code-behind that listens for MessageSentEvent messages keyed to PrismManager.CommentView. When
 * one carries a "CommentParent" list of CommentModel items, it scrolls LstComment down by the
 * combined height of those items' containers. The subscription runs on the publisher's thread, so
 * the handler waits briefly and then does its layout work through the UI dispatcher.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.Dialog.ViewModels;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using ScrollViewer = System.Windows.Controls.ScrollViewer;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// CommentView.xaml 的交互逻辑
/// </summary>
public partial class CommentView : UserControl
{

    private readonly IEventAggregator _eventAggregator;
    public CommentView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // Passing false for keepSubscriberReferenceAlive makes the aggregator hold only a weak
        // reference to this view. The filter drops messages whose Key is not
        // PrismManager.CommentView before OnMessageReceived runs.
        _eventAggregator.GetEvent<MessageSentEvent>()
         .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.CommentView));
    }
    private async void OnMessageReceived(KeyDictionary message)
    {
        // Messages with a null Value, no "CommentParent" entry, or a value of another type are
        // ignored.
        if (message.Value is { } dic && dic.GetValueOrDefault("CommentParent") is List<CommentModel> commentLst)
        {
            // The 200 ms pause gives the ListView time to create containers for recently bound
            // items before their heights are read.
            await Task.Delay(200);
            // 滚动到该项可见
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The offset is the sum of realized container heights. For example, items of 80,
                // 120 and 60 pixels give y = 260.
                double y = 0;
                foreach (var item in commentLst)
                {
                    // An item with no generated container, such as one not in the list or not yet
                    // realized, adds nothing to y.
                    if (LstComment.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem listViewItem)
                    {
                        y += listViewItem.ActualHeight;
                    }
                }

                // The ListView's internal ScrollViewer is located with FindChildren; if none is
                // found, nothing scrolls.
                var sv = LstComment.FindChildren<ScrollViewer>().FirstOrDefault();
                sv?.ScrollToVerticalOffset(y);
            });
        }
    }
}
