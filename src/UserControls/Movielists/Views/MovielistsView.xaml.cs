/*
 * Hosts the playlist tabs and lets other components switch between them through the event
 * aggregator. Messages whose key equals PrismManager.MovielistsView are routed to
 * OnMessageReceived, and the key found in the message's dictionary picks which radio button is
 * checked.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Movielists.Views
{
    /// <summary>
    /// MovielistsView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;

        public MovielistsView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // Runs on the publisher's thread and keeps only a weak reference to this view, so the
            // subscription does not keep the view alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.MovielistsView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;
            if (dic != null)
            {
                // The keys are tested in this order, and the first one present wins; a dictionary
                // with none of them changes nothing.
                if (dic.ContainsKey("RBtnEdit"))
                {
                    RBtnEdit.IsChecked = true;
                }
                else if (dic.ContainsKey("RBtnPOPULAR"))
                {
                    RBtnPOPULAR.IsChecked = true;
                }
                else if (dic.ContainsKey("RBtnMINE"))
                {
                    RBtnMINE.IsChecked = true;
                }
            }
        }
    }
}
