/*
 * Backs a dialog listing family devices that are casting, passed in as a list under "value". The
 * stop command asks the server to delete one device's playing entry. On success it closes the
 * dialog with Yes so the caller can act on the change; otherwise it keeps the dialog open and
 * shows the server's message in a tooltip dialog.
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
    /// <summary>
    /// 家庭投屏纪录对话框的ViewModel
    /// </summary>
    class ScreenFamilyViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        public ScreenFamilyViewModel(IDialogService dialog)
        {
            _dialog = dialog;

            // Closing without stopping anything reports No.
            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            StopCommand = new DelegateCommand<object>(async (p) =>
            {
                if (p is UserDeviceModel model)
                {
                    // Identifies the device by its owner uid, open_udid, model and name together.
                    var res1 = await MbpInterface.Family_playing_device_deleteAsync(model.master_uid, model.open_udid, model.device_model, model.device_name);
                    // Parses the response into a CodeMsgModel and treats a code of 1 as success.
                    IFHandle.Analyze<CodeMsgModel>(res1, out var msg, "");
                    if (msg.code == 1)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                    }
                    else
                    {
                        // Leaves this dialog open and passes the whole message object under the
                        // key Msg.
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
