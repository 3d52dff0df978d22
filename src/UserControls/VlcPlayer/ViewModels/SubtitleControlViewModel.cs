/*
 * Holds the subtitle settings model for the control panel and routes the panel's buttons to the
 * view model that swaps subtitle views. It listens on MessageSentEvent only for messages keyed to
 * this view model, takes the SubtitleProperty model they carry, and stops listening when the view
 * unloads. Button presses are forwarded as a SubtitleSwitch message, except that a switch to the
 * translate view can be stopped by a dialog.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleControlViewModel : BindableBase
{

    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    private SubtitlePropertyModel _subtitleProperty;
    public SubtitlePropertyModel SubtitleProperty
    {
        get => _subtitleProperty;
        set
        {
            SetProperty(ref _subtitleProperty, value);
        }
    }

    public SubtitleControlViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // The filter runs the handler only for messages addressed here; false keeps a weak
        // reference to the subscriber, and the unload command does the explicit unsubscribe.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, spk =>
        {
            return spk.Key.Equals(PrismManager.SubtitleControlViewModel);
        });
        UnloadedCommand = new DelegateCommand<object>((p) =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        });
        SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
        {
            // When translation is blocked, the dialog replaces the switch: a Yes answer opens the
            // authenticated page, and the return keeps the current view either way.
            if (Equals(p, PrismManager.SubtitleTranslateView) && SubtitleTranslateRules.ShouldBlockTranslate())
            {
                _dialog.ShowDialog(PrismManager.NotesView, new DialogParameters { { "title", "Notes" }, { "message", "Translation is only for VIP users" } }, arg =>
                {
                    if (arg.Result == ButtonResult.Yes)
                    {
                        BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
                    }
                });
                return;
            }
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                PrismManager.SubtitleContentViewModel,
                new Dictionary<string, object> { { "SubtitleSwitch", p } }));
        });
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value != null && message.Value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitle)
        {
            // Synced before assignment so the change notification raised by the setter already
            // sees the updated translated state.
            subtitle.SyncIsTranslatedFromItem();
            SubtitleProperty = subtitle;
        }
    }

    public DelegateCommand<object> UnloadedCommand { get; set; }
    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
}
