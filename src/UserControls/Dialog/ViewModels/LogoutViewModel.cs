/*
 * Backs a Prism yes/no logout dialog. The dialog service creates this view model, and the view
 * binds to its two commands. Each command raises RequestClose with a ButtonResult, which the code
 * that opened the dialog receives.
 */
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class LogoutViewModel: BindableBase,IDialogAware
    {
        private readonly IDialogService _dialog;

        public string Title { get; set; } = string.Empty;

        public DelegateCommand YesCommand { get; set; }

        public DelegateCommand CancelCommand { get; set; }
        public LogoutViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            CancelCommand = new DelegateCommand(() =>
            {
                // Cancel reports No. The null-conditional invoke does nothing if no host has
                // subscribed.
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            YesCommand = new DelegateCommand(() =>
            {
                // Yes reports Yes, so the caller can tell a confirmed logout apart from a cancel.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
            });
        }



        public event Action<IDialogResult>? RequestClose;

        /// <summary>
        /// Always returns true, so no close request is refused.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {

        }
    }
}
