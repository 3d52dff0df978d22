/*
 * Moves the selection of the LstCatalogue list when a Prism message addressed to this view carries
 * an int index under "LstCatalogue".
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Prism.Events;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryView.xaml
/// </summary>
public partial class MyLibraryView : UserControl
{
    private readonly IEventAggregator _eventAggregator;

    public MyLibraryView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        // The filter passes only messages whose Key equals PrismManager.MyLibraryView to the
        // handler.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.MyLibraryView));
    }
    
    private void OnMessageReceived(KeyDictionary message)
    {
        var localParameters = message.Value;

        // A null Value, a missing entry or a non-int entry leaves the selection unchanged; a value
        // of 2 selects the third item.
        if (localParameters != null && localParameters.GetValueOrDefault("LstCatalogue") is int index)
        {
            LstCatalogue.SelectedIndex = index;
        }
    }
}
