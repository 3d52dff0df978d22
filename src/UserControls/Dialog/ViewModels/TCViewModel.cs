/*
 * Backs a simple confirm dialog. The close command returns Yes when its parameter is "OK" and No
 * for anything else.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    class TCViewModel : BindableBase, IDialogAware
    {
        public TCViewModel()
        {
            CloseCommand = new DelegateCommand<object>((p) =>
            {
                if (p.Equals("OK"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                    // Returning here stops a second close request with No from following the Yes.
                    return;
                }

                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }

        public DelegateCommand<object> CloseCommand { get; set; }

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Ignores any parameters passed in.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

    }
}
