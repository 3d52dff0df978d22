/*
 * Offers the installed font families for the subtitle text and writes the chosen one to the shared
 * subtitle settings model. The list is read once when the view model is built. The
 * SubtitleProperty model arrives later through MessageSentEvent messages keyed to this view model,
 * and the subscription is dropped on unload. Picking a font or pressing Return both go back to the
 * font settings panel through a SubtitleSwitch message.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleFontFamilyViewModel : BindableBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;

    public SubtitlePropertyModel SubtitleProperty { get; set; }
    /// <summary>
    /// FontFamily here is the System.Drawing type, matching InstalledFontCollection, so its Name is
    /// what gets stored as the subtitle font.
    /// </summary>
    private List<FontFamily> _font;

    public List<FontFamily> Font
    {
        get => _font;
        set => SetProperty(ref _font, value);
    }
    public SubtitleFontFamilyViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        Font = new List<FontFamily>(new InstalledFontCollection().Families);
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, spk =>
        {
            return spk.Key.Equals(PrismManager.SubtitleFontFamilyViewModel);
        });
        UnloadedCommand = new DelegateCommand<object>((p) =>
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        });
        SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
        {
            // Only "Return" is handled; any other parameter leaves the view unchanged.
            if (p.Equals("Return"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object> { { "SubtitleSwitch", PrismManager.SubtitleFontSettingsView } }));
            }

        });
        SubtitleFontSelectionChangedCommand = new DelegateCommand<object>((p) =>
        {
            // Ignores events with nothing newly selected, such as a cleared selection; only the
            // first added item is used.
            if (p is SelectionChangedEventArgs e && e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is FontFamily fontfamily)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                        PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object> { { "SubtitleSwitch", PrismManager.SubtitleFontSettingsView } }));
                    // The model is updated only if a SubtitleProperty message has already arrived;
                    // otherwise the panel still switches back but the choice is not stored.
                    if (SubtitleProperty != null)
                    {
                        SubtitleProperty.FontFamily = fontfamily.Name;
                    }
                }
            }
        });
    }

    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value != null && message.Value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitle)
        {
            SubtitleProperty = subtitle;
        }
    }
    public DelegateCommand<object> UnloadedCommand { get; set; }
    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
    public DelegateCommand<object> SubtitleFontSelectionChangedCommand { get; set; }
}
