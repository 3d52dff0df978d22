/*
 * Code-behind for the playlist detail view. It subscribes, on the publishing thread and through a
 * weak reference, to MessageSentEvent messages keyed to PlaylistDetailView; its handler reads the
 * message's dictionary and acts on none of its entries.
 */
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views
{
    /// <summary>
    /// PlaylistDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class PlaylistDetailView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public PlaylistDetailView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, threadOption: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false, msg => msg.Key.Equals(Extensions.PrismManager.PlaylistDetailView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            var data = message.Value;
        }
    }
}
