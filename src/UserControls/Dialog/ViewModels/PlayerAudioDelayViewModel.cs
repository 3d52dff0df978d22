/*
 * Backs a dialog that steps the player's audio delay one unit at a time. The dialog host passes in
 * the starting value. Every step is published at once over the event aggregator to the player view
 * model, so playback follows each click rather than waiting for the dialog to close.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using System.Collections.Generic;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// 音频延时调整对话框的ViewModel
    /// </summary>
    class PlayerAudioDelayViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _eventAggregator;
        public PlayerAudioDelayViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand<object>((p) =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            // Any parameter other than "Increase" lowers the value. There is no bound in either
            // direction, so the delay can go negative.
            AudioDelayCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("Increase"))
                {
                    AudioDelaySecond += 1;
                }
                else
                {
                    AudioDelaySecond -= 1;
                }

                // Sends the new value under the key AudioDelay, addressed to PlayerViewModel.
                this._eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                {
                    { "AudioDelay",AudioDelaySecond}
                }));
            });
        }

        public string Title { get; set; }
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> AudioDelayCommand { get; set; }

        private int _audioDelaySecond;
        public int AudioDelaySecond
        {
            get { return _audioDelaySecond; }
            set { SetProperty(ref _audioDelaySecond, value); }
        }


        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Reads the current delay from the "value" parameter as an int.
            AudioDelaySecond = parameters.GetValue<int>("value");
        }

    }
}
