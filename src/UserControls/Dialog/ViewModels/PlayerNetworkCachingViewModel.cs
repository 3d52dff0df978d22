/*
 * Backs a dialog that steps the player's network caching value by one within the range 0 to 60.
 * The starting value comes in through the dialog parameters. After each command the current value
 * is published over the event aggregator to the player view model.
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
    /// 网络缓存调整对话框的ViewModel
    /// </summary>
    class PlayerNetworkCachingViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _eventAggregator;
        public PlayerNetworkCachingViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand<object>((p) =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            NetworkCachingCommand = new DelegateCommand<object>((p) =>
            {
                // A value above 60, for example an opening value of 90, skips this whole block, so
                // nothing changes and nothing is published.
                if (NetworkCachingSecond >= 0 && NetworkCachingSecond <= 60)
                {
                    // At a limit the step is skipped but the value is still published; for
                    // example, Increase at 60 sends 60 again. Any other parameter text also just
                    // republishes the current value.
                    if (p.Equals("Increase") && NetworkCachingSecond >= 0 && NetworkCachingSecond < 60)
                    {
                        NetworkCachingSecond += 1;
                    }
                    else if (p.Equals("Decrease") && NetworkCachingSecond > 0 && NetworkCachingSecond <= 60)
                    {
                        NetworkCachingSecond -= 1;
                    }

                    this._eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
                    {
                        { "NetworkCaching",NetworkCachingSecond}
                    }));
                }
            });
        }

        public string Title { get; set; }
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> NetworkCachingCommand { get; set; }

        /// <summary>
        /// The value is unsigned, so it cannot go below zero. The Decrease guard stops it from
        /// wrapping around at 0.
        /// </summary>
        private uint _networkCachingSecond;
        public uint NetworkCachingSecond
        {
            get { return _networkCachingSecond; }
            set { SetProperty(ref _networkCachingSecond, value); }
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
            NetworkCachingSecond = parameters.GetValue<uint>("value");
        }

    }
}
