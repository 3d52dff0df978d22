/*
 * Backs an about dialog opened through the Prism dialog service. It shows the running assembly's
 * version and the current year. It compares the server-reported release version with the assembly
 * version in two places: when the dialog opens, to set IsUpdate, and when UpdateCommand runs, to
 * choose between the update dialog and a tooltip.
 */
using DalroTia.Resources.Extensions;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Reflection;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class AboutViewModel : BindableBase, IDialogAware
    {
        public AboutViewModel(IDialogService dialog)
        {
            this._dialog = dialog;

            // Closing reports ButtonResult.No and carries no parameters.
            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            UpdateCommand = new DelegateCommand(() =>
            {
                // System.Version compares part by part, so a server value of "2.1.0" is newer than
                // an assembly version of 2.0.9.0. A three-part string ranks below an equal
                // four-part version, because its undefined revision (-1) is less than 0.
                if (new System.Version(App.GlobalVariable.ServerVariable.update_release_version) > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    _dialog.ShowDialog(PrismManager.UpdateView);
                }
                else
                {
                    // With no newer version, a tooltip shows code -1 and a fixed message; the null
                    // callback means its result is ignored.
                    var dialogParameters = new DialogParameters
                    {
                        { "Msg", new Resources.Interface.CodeMsgModel { code = -1, msg = "No new version" } },
                    };
                    _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters, null);
                }
            });
        }

        /// <summary>
        /// Only OnDialogOpened sets this, and only to true; nothing in the class resets it.
        /// </summary>
        private bool _isUpdate;
        public bool IsUpdate
        {
            get { return _isUpdate; }
            set { SetProperty(ref _isUpdate, value); }
        }

        private readonly IDialogService _dialog;

        /// <summary>
        /// Read from the local clock on each evaluation, never cached.
        /// </summary>
        public int CopyrightYear => DateTime.Now.Year;

        private Version _version;
        public Version Version
        {
            // Filled lazily from the executing assembly on first read, unless a value was set
            // before that.
            get { return _version ?? (_version = Assembly.GetExecutingAssembly().GetName().Version); }
            set { SetProperty(ref _version, value); }
        }
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand UpdateCommand { get; set; }

        public string Title { get; set; } = string.Empty;

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() { return true; }
        public void OnDialogClosed() { }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (new System.Version(App.GlobalVariable.ServerVariable.update_release_version) > Assembly.GetExecutingAssembly().GetName().Version)
            {
                IsUpdate = true;
            }
        }
    }
}
