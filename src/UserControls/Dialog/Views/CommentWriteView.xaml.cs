/*
 * Code-behind that reacts to MessageSentEvent messages keyed to PrismManager.CommentWriteView. A
 * "Loaded" entry moves keyboard focus into TxtComment. A "BtnSend" entry swaps the send button's
 * content for a success GIF for half a second and then restores the text "Send".
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.Dialog.ViewModels;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// CommentWriteView.xaml 的交互逻辑
/// </summary>
public partial class CommentWriteView : UserControl
{
    private readonly IEventAggregator _eventAggregator;
    public CommentWriteView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<MessageSentEvent>()
            .Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.CommentWriteView));
    }

    private async void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is { } dic)
        {
            // Only the presence of a key matters, and its value is ignored; if both keys are
            // present, only the "Loaded" branch runs.
            if (dic.ContainsKey("Loaded"))
            {
                TxtComment.Focus();
            }
            else if (dic.ContainsKey("BtnSend"))
            {
                // The relative Uri points at an image inside the application. After 500 ms the
                // GifImage is replaced by the plain string, so a second send message within that
                // window restarts the swap.
                BtnSend.Content = new HandyControl.Controls.GifImage { Uri = new Uri("/Resources/Images/Comment/SendSuccess.gif", UriKind.Relative) };
                await Task.Delay(500);
                BtnSend.Content = ("Send");
            }
        }
    }
}
