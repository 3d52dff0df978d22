/*
 * Shows the message passed in the "Msg" parameter and closes itself after about one second. It
 * closes as soon as the UI is idle when the parameter is not a CodeMsgModel or when IFHandle marks
 * the code and text as an auth error to suppress. Every path closes with ButtonResult.No.
 */
using DalroTia.Resources.Interface;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows.Threading;
using System;
using System.Threading.Tasks;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class TooltipViewModel : BindableBase, IDialogAware
    {

        private CodeMsgModel _msg;
        public CodeMsgModel Msg
        {
            get => _msg;
            set => SetProperty(ref _msg, value);
        }
        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // The value is read as object and cast, so a parameter of any other type is treated as
            // missing.
            CodeMsgModel? _msg = parameters.GetValue<object>("Msg") as CodeMsgModel;
            if (_msg is not null)
            {
                if (IFHandle.ShouldSuppressAuthErrorToast(_msg.code, _msg.msg))
                {
                    // Waiting for application idle lets the dialog finish opening before it asks
                    // to close.
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    return;
                }

                Msg = _msg;

                _msg.code ??= 0;
            }
            else
            {
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                return;
            }


            // Every shown message closes itself about one second after opening.
            await Task.Delay(1000);
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }
    }
}
