/*
 * Code-behind for the movie detail view. It lets its view model drive UI state through
 * MessageSentEvent messages keyed to MovieDetailView. It also forwards an Enter key press on a
 * list item to the movie detail view model as a DetailLoadCommand message carrying that item's
 * DataContext.
 */
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views
{
    /// <summary>
    /// MovieDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class MovieDetailView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public MovieDetailView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // The handler runs on the publishing thread and touches controls, so these messages
            // must be published from the UI thread; the subscription holds the view only weakly.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, threadOption: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false, msg => msg.Key.Equals(Extensions.PrismManager.MovieDetailView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> vs = message.Value;
            if (vs != null)
            {
                // Only the first recognised key is applied, and any value other than a boxed true
                // closes the popup.
                if (vs.ContainsKey("PopLangSelect")) { PopLangSelect.IsOpen = (vs["PopLangSelect"] as bool?) == true; return; }
                if (vs.ContainsKey("PopupMovielist")) { PopupMovielist.IsOpen = (vs["PopupMovielist"] as bool?) == true; return; }
                if (vs.ContainsKey("SViewer"))
                {
                    // A non-double offset is ignored.
                    if (vs["SViewer"] is double offset)
                    {
                        ScrollViewer.ScrollToVerticalOffset(offset);
                    }
                }
            }
        }
        private void ListViewItem_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (e.OriginalSource is ListViewItem lvi)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.MovieDetailViewModel, new Dictionary<string, object> { { "DetailLoadCommand", lvi.DataContext } }));
                }
            }
        }
    }
}
