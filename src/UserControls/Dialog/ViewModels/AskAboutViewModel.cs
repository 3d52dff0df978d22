/*
 * Backs a yes/no question dialog. The question arrives as "value" and becomes Title, and
 * ComfirmCommand closes with Yes only for the parameter "OK", otherwise with No.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class AskAboutViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// 询问
        /// </summary>
        public AskAboutViewModel()
        {
            #region ViewNameMap//子项关闭
            ComfirmCommand = new DelegateCommand<object>(p =>
            {
                // The match uses the parameter's own Equals, so only the exact string "OK" gives
                // Yes. Any other value, such as "ok" or "Cancel", closes with No.
                if (p.Equals("OK"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                }
                else
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });
            #endregion
        }

        public DelegateCommand<object> ComfirmCommand { get; set; }

        public string Title { get => _title; set => SetProperty(ref _title, value); } string _title = string.Empty;

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() { return true; }
        public void OnDialogClosed() { }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The question text; Title notifies, so the open view shows it.
            Title = parameters.GetValue<string>("value");
        }
    }
}
