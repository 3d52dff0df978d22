/*
 * Lists the loaded subtitle lines so one can be picked as a delay anchor, and reports the choice
 * to the view model that swaps subtitle panels. The SubtitleProperty model arrives through
 * MessageSentEvent messages keyed to this view model, and the subscription is dropped on unload.
 * Leaving the list either goes back to the delay recommendation panel or closes to the control
 * panel. Closing also publishes the selected line's start time.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleDelayListViewModel : BindableBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;


    /// <summary>
    /// Plain property with no change notification; it is set only when a message arrives.
    /// </summary>
    public SubtitlePropertyModel SubtitleProperty { get; set; }


    private List<SrtModel> _content;
    public List<SrtModel> Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }
    public SubtitleDelayListViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, spk =>
        {
            return spk.Key.Equals(PrismManager.SubtitleDelayListViewModel);
        });
        UnloadedCommand = new DelegateCommand<object>((p) =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        });
        SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
        {
            if (p.Equals("Return"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object> { { "SubtitleSwitch", PrismManager.SubtitleDelayRecommendView } }));
            }
            else
            {
                // Any value other than "Return" closes to the control view; the switch message is
                // published before the delay, so the two go out in that order.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object> { { "SubtitleSwitch", PrismManager.SubtitleControlView } }));
                // Only the first selected line counts; with none selected or no content yet, no
                // Delay message is sent and only the view changes.
                var srtmodel = Content?.FirstOrDefault(x => x.IsSelected);
                if (srtmodel != null)
                {
                    var t = srtmodel.BeginTime;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                   PrismManager.SubtitleContentViewModel,
                   new Dictionary<string, object> { { "Delay", t } }));
                }
            }
        });
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value != null && message.Value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitle)
        {
            SubtitleProperty = subtitle;
            // Content becomes the same list instance as SubtitleProperty.Content, so selection
            // flags set on its items are also seen through SubtitleProperty.
            Content = SubtitleProperty.Content;
        }
    }
    public DelegateCommand<object> UnloadedCommand { get; set; }
    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
}
