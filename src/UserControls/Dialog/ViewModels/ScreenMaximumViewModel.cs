/*
 * Backs a dialog that shows a list of casting devices, passed under "value", where the user can
 * stop one of them. Stopping calls the server's family playing device delete with that device's
 * owner uid, open_udid, model and name. A response code of 1 closes the dialog with Yes; any other
 * code shows the returned message in a tooltip dialog while this one stays open.
 */
using DalroTia.Resources.Interface;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.Generic;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    class ScreenMaximumViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        public ScreenMaximumViewModel(IDialogService dialog)
        {
            _dialog = dialog;

            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            StopCommand = new DelegateCommand<object>(async (p) =>
            {
                // Ignores any parameter that is not a UserDeviceModel, so such a call does
                // nothing.
                if (p is UserDeviceModel model)
                {
                    var res1 = await MbpInterface.Family_playing_device_deleteAsync(model.master_uid, model.open_udid, model.device_model, model.device_name);
                    IFHandle.Analyze<CodeMsgModel>(res1, out var msg, "");
                    // Yes tells the caller that a device was stopped; the plain close command
                    // returns No instead.
                    if (msg.code == 1)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                        {
                            { "Msg",msg},
                        });
                    }
                }
            });
        }

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<object> StopCommand { get; set; }

        private List<UserDeviceModel> _device_list;

        public List<UserDeviceModel> Device_list
        {
            get { return _device_list; }
            // SetProperty announces only a replacement of the whole list. Changes inside it are
            // not announced, because it is a plain List.
            set { SetProperty(ref _device_list, value); }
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
            Device_list = parameters.GetValue<List<UserDeviceModel>>("value");
        }

    }
}
