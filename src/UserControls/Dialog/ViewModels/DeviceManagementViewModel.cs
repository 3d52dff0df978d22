/*
 * Shows the account's signed-in devices and lets the user sign one out. OnDialogOpened loads the
 * list and, only alongside it, the id token. Signing a device out removes it from the list, then
 * deletes it on the server inside a loading dialog. On success it logs in again with the stored
 * token, updates the session and refreshes User. Continue closes with Yes and returns User to the
 * caller; Close returns No.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using DalroTia.Resources.Helper;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class DeviceManagementViewModel : BindableBase, IDialogAware
    {
        private ObservableCollection<DeviceInfoModel>? _deviceLst;
        private UserInfoModel? _user;
        private string? _title = "Device Management";
        private readonly IDialogService _dialog;
        /// <summary>
        /// Used only for the re-login after a device is deleted; it stays empty unless
        /// OnDialogOpened received one along with the device list.
        /// </summary>
        string id_token = string.Empty;
        public event Action<IDialogResult>? RequestClose;
        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> LogOutCommand { get; set; }
        public ObservableCollection<DeviceInfoModel>? DeviceLst
        {
            get { return _deviceLst; }
            set { SetProperty(ref _deviceLst, value); }
        }
        public UserInfoModel? User
        {
            get { return _user; }
            set { SetProperty(ref _user, value); }
        }
        public string? Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public DeviceManagementViewModel(IDialogService dialog)
        {
            _dialog = dialog;

            this.CloseCommand = new DelegateCommand<object>(p => 
            { 
                // "Continue" returns User as it stands; User remains null until at least one
                // device has been signed out successfully.
                if(p.Equals("Close"))
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                else if (p.Equals("Continue"))
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes,new DialogParameters()
                    {
                        { "value",User }
                    }));
            });

            this.LogOutCommand = new DelegateCommand<object>(p =>
            { 
                if(p is DeviceInfoModel deviceInfo)
                {
                    // The device leaves the visible list immediately, before the delete result is
                    // known, and is not restored if the request fails.
                    DeviceLst?.Remove(deviceInfo);
                    _dialog.ShowDialog(PrismManager.LoadingView,new DialogParameters()
                    {
                        { "task", MbpInterface.Device_deleteAsync(deviceInfo.open_udid, deviceInfo.id)}
                    },async args=>
                    {
                        string request = default;
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                        // Short-circuit order: re-login is attempted only when the delete response
                        // has code 1, and User is updated only when the login response parses. The
                        // second parse reuses codeMsg, so the tooltip shows the message from
                        // whichever step failed last.
                        if(codeMsg.code == 1 && (request = await MbpInterface.Login_googleAsync(id_token)) is not null && IFHandle.Analyze<UserInfoModel>(request, out codeMsg) is UserInfoModel model)
                        {
                            // The session store is refreshed from the raw login response before
                            // User changes.
                            SessionStore.UpdateFromLoginResponse(request);
                            User = model;
                        }
                        else
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    { "Msg", codeMsg }
                                });
                            });
                    });
                }
            });
        }
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The id token is read only when a device list was supplied; without a list, neither
            // value is loaded.
            if(parameters.GetValue<List<DeviceInfoModel>>("value") is { } device)
            {
                DeviceLst = new ObservableCollection<DeviceInfoModel>(device);
                if(parameters.GetValue<string>("id_token") is string id)
                {
                    id_token = id;
                }
            }
        }
    }
}
