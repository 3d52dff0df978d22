/*
 * Code-behind for a list control that turns an Enter key press on a list item into a message
 * through the Prism event aggregator. The message is addressed to the featured list view model and
 * carries the item's data context under the DetailLoadCommand key.
 */
using Prism.Events;
using System.Windows.Controls;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Extensions;
using System.Collections.Generic;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.Featured.Views
{
    /// <summary>
    /// Interaction logic for FeaturedLstView.xaml
    /// </summary>
    public partial class FeaturedLstView : System.Windows.Controls.UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public FeaturedLstView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
        }
        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter: // Enter 键
                    // When the event comes from a ListViewItem, its DataContext is the bound item;
                    // Enter pressed anywhere else in the list publishes nothing.
                    if (e.OriginalSource is ListViewItem selectedItem)
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FeaturedLstViewModel, new Dictionary<string, object>
                        {
                            { "DetailLoadCommand", selectedItem.DataContext }
                        }));
                    break;
            }
        }
    }
}
