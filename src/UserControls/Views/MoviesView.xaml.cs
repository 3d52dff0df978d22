/*
 * Scrolls the movie list back to the top when another part of the program publishes a Prism
 * MessageSentEvent addressed to this view. The constructor subscribes once, and each matching
 * message whose value holds a "ScrollToTop" entry moves the list's scroll position.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Linq;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Views
{
    /// <summary>
    /// Interaction logic for MoviesView.xaml
    /// </summary>
    public partial class MoviesView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public MoviesView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // The filter lets only messages whose key equals PrismManager.MoviesView reach the
            // handler.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.MoviesView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            var value = message.Value;
            // Only the presence of the "ScrollToTop" key matters, not the value stored under it. A
            // null value dictionary is ignored.
            if (value != null && value.ContainsKey("ScrollToTop"))
            {
                var scrollViewer = UIHelper.FindChildren<ScrollViewer>
                                            (LstMovies).FirstOrDefault();
                // If no ScrollViewer is found inside LstMovies, nothing happens.
                scrollViewer?.ScrollToTop();
            }
        }
    }
}
