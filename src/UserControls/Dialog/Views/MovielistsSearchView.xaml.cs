/*
 * Code-behind that updates a search text box and a toggle button's caption in response to keyed
 * messages. The payload is routed on whether it names TxtSearch or TbtnSearch. A TxtSearch payload
 * either focuses the box or sets its text. A TbtnSearch payload rebuilds the caption from the
 * box's current text. Empty or whitespace text restores a fixed placeholder caption and collapses
 * the search button. Any other text becomes the caption and makes the button visible.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;

public partial class MovielistsSearchView : UserControl
{
    private readonly IEventAggregator _eventAggregator;
    public MovielistsSearchView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, filter: msg => msg.Key.Equals(PrismManager.MovielistsSearchView));
    }
    private async void OnMessageReceived(KeyDictionary message)
    {
        var provider = message.Value;
        if (provider == null) return;
        if (provider.ContainsKey(nameof(TxtSearch)))
        {
            if (provider.ContainsKey("IsFocus"))
            {
                // Focus waits 200 ms, and then the caret is placed after the last character.
                await Task.Delay(200);
                TxtSearch.Focus();
                TxtSearch.SelectionStart = TxtSearch.Text.Length;
            }
            else if (provider.GetValueOrDefault("Text") is string value)
            {
                // This runs only when Text holds a string. A missing or non-string value leaves
                // the box and caption unchanged.
                TxtSearch.Text = value;
                if (string.IsNullOrWhiteSpace(value))
                {
                    TbtnSearch.Content = "Search For Your Private Cinema";
                    BtnSearch.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    TbtnSearch.Content = value;
                    BtnSearch.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
        else if (provider.ContainsKey(nameof(TbtnSearch)))
        {
            // The current box text is read directly, so the caption also picks up edits that
            // arrived without a message.
            if (string.IsNullOrWhiteSpace(TxtSearch.Text))
            {
                TbtnSearch.Content = "Search For Your Private Cinema";
                BtnSearch.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                TbtnSearch.Content = TxtSearch.Text;
                BtnSearch.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
