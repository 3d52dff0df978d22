/*
 * Backs a Prism color-picker dialog. The opener passes a Title and an optional color string, and
 * the color sets the starting brush. Each color change is published straight away to the subtitle
 * font settings view model through the event aggregator, keyed by Title. Confirming closes the
 * dialog with Yes and the same Title-to-color pair, and cancelling closes it with No.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels {
    internal class ColorPickerViewModel : BindableBase, IDialogAware {
        private readonly IEventAggregator _eventAggregator;
        public string Title { get; set; }
        public SolidColorBrush SelectedBrush { get => _selectedBrush; set => SetProperty(ref _selectedBrush, value); }

        /// <summary>
        /// Starting color when the opener supplies no Color.
        /// </summary>
        private SolidColorBrush _selectedBrush = Brushes.White;
        public DelegateCommand<object> ColorPickerSelectedColorChangedCommand { get; set; }
        public DelegateCommand<object> ColorPickerCanceledCommand { get; set; }
        public DelegateCommand<object> ColorPickerConfirmedCommand { get; set; }

        public ColorPickerViewModel(IEventAggregator eventAggregator) {
            _eventAggregator = eventAggregator;

            //event handler
            ColorPickerSelectedColorChangedCommand = new DelegateCommand<object>((p) => {
                if (p is HandyControl.Data.FunctionEventArgs<Color> item) {
                    // Title is used as the dictionary key so the receiver can tell which setting
                    // changed, and a null Title becomes an empty key. The value is the color's hex
                    // ARGB string, for example "#FFFF0000" for opaque red.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleFontSettingsViewModel, new Dictionary<string, object> { { Title ?? "", item.Info.ToString() } }));
                }
            });

            //canceled button
            ColorPickerCanceledCommand = new DelegateCommand<object>((p) => {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            //confirmed button
            ColorPickerConfirmedCommand = new DelegateCommand<object>((p) => {
                // A confirm without the color event argument leaves the dialog open.
                if (p is HandyControl.Data.FunctionEventArgs<Color> item) {
                    DialogParameters parameters = new() {
                { Title ?? "", item.Info.ToString() }
            };
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters));
                }
            });
        }

        public bool CanCloseDialog() {
            return true;
        }

        public void OnDialogClosed() {
        }

        public void OnDialogOpened(IDialogParameters parameters) {
            // The Title set here is the key of every pair this dialog publishes or returns.
            Title = parameters.GetValue<string>("Title");
            string color = parameters.GetValue<string>("Color");
            if (color != null) {
                // Only a parsed Color replaces the default brush, so a missing Color parameter
                // keeps white.
                if (ColorConverter.ConvertFromString(color) is Color item) {
                    SelectedBrush = new SolidColorBrush(item);
                }
            }
        }

        public event Action<IDialogResult>? RequestClose;
    }
}
