/*
 * Scrolls the TV show list back to the top when a Prism MessageSentEvent keyed to this view
 * arrives. The constructor subscribes once, and each matching message whose value holds a
 * "ScrollToTop" entry resets the scroll position.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Linq;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Views
{
    /// <summary>
    /// Interaction logic for TVShowsView.xaml
    /// </summary>
    public partial class TVShowsView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public TVShowsView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // Only messages whose key equals PrismManager.TVShowsView pass the filter, so
            // movie-view messages are not handled here.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.TVShowsView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            var value = message.Value;
            // The entry's value is never read, and a null dictionary skips the scroll.
            if (value != null && value.ContainsKey("ScrollToTop"))
            {
                var scrollViewer = UIHelper.FindChildren<ScrollViewer>
                                            (LstMovies).FirstOrDefault();
                // The search runs inside LstMovies. When it returns no ScrollViewer, the
                // null-conditional call does nothing.
                scrollViewer?.ScrollToTop();
            }
        }
    }
}
