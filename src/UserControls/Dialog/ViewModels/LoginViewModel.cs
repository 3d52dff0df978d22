/*
 * Runs a Prism login dialog with three sign-in paths, chosen by the string parameter of
 * LoginCommand: a Google redirect that yields an id token, a QR code that is polled against the
 * server, and a captcha code that is polled the same way. Each successful path ends in
 * CompleteLoginAsync, which stores the session and user, refreshes device state, closes the dialog
 * with Yes and the user, and can ask the main windows to activate. The QR and code polls stop when
 * their bound property, BitmapQR or CodeLoginCode, becomes null, either after 120 seconds or
 * through OthersCommand. Failures are shown in TooltipView dialogs.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels {
    /// <summary>
    /// Implements IDialogAware so Prism's dialog service can host this view model, and raising
    /// RequestClose closes the hosting window.
    /// </summary>
    internal class LoginViewModel : BindableBase, IDialogAware {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Raised with No by CloseCommand and with Yes plus the user under "value" by
        /// CompleteLoginAsync.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        public LoginViewModel(IDialogService dialog, IEventAggregator eventAggregator) {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            CloseCommand = new DelegateCommand(() => {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            // The parameter is compared through string interpolation, so a null becomes an empty
            // string and matches no branch, and the match is case-sensitive.
            LoginCommand = new DelegateCommand<object>(async p => {
                if ($"{p}".Equals("google")) {
                    try {
                        // Whenever HandleRedirect invokes the callback, it clears Topmost on the
                        // login window through the dispatcher, because WPF window properties may
                        // only be changed on the UI thread.
                        Dictionary<string, string> dic = await GoogleLogin.HandleRedirect(() => {
                            Application.Current.Dispatcher.Invoke(() => {
                                // The first window whose content type has the short or full
                                // LoginView name matches, or else an untitled 480 by 550 window,
                                // which OnDialogOpened makes possible by setting Title to empty.
                                // If no window matches, nothing changes.
                                Window? GoogleLoginWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content?.GetType() is Type contentType && (contentType.Name == "LoginView" ||
                                    contentType.FullName == "DalroTia.Resources.UserControls.Dialog.Views.LoginView" ||
                                    (w.Title == string.Empty && w.Width == 480.0 && w.Height == 550.0)));
                                if (GoogleLoginWindow != null) {
                                    GoogleLoginWindow.Topmost = false;
                                }
                            });
                        });
                        // If the redirect gives no id_token, the indexer throws
                        // KeyNotFoundException, which the catch below shows as a code 0 tooltip.
                        string str = await MbpInterface.Login_googleAsync(dic["id_token"]);
                        UserInfoModel? u = IFHandle.Analyze<UserInfoModel>(str, out CodeMsgModel msg);
                        if (u != null) {
                            await CompleteLoginAsync(u, str);
                            return;
                        }
                        // Code 2 with an app_device array opens DeviceManagementView with that
                        // list and the same id token. Login finishes only if that dialog returns
                        // Yes with a UserInfoModel under "value", and the null response means
                        // SessionStore is not updated from a login response on that path.
                        if (msg.code == 2) {
                            if (msg.data is JObject res) {
                                JToken? JToken = res.GetValue("app_device");
                                if (JToken != null) {
                                    List<DeviceInfoModel>? Ls = JsonOperation.DeserializeObject<List<DeviceInfoModel>>($"{JToken}");
                                    if (Ls != null) {
                                        _dialog.ShowDialog(PrismManager.DeviceManagementView, new DialogParameters {
                                            {"value",Ls },
                                            {"id_token",dic["id_token"] }
                                        }, async args => {
                                            if (args.Result == ButtonResult.Yes && args.Parameters.GetValue<UserInfoModel>("value") is UserInfoModel userInfoModel) {
                                                await CompleteLoginAsync(userInfoModel, null);
                                            }
                                        });
                                        return;
                                    }
                                }
                            }
                            // Code 2 without a usable device list shows the message, then opens
                            // url_device through the shell, which normally means the default
                            // browser.
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                {"Msg",msg }
                            });
                            Process.Start(new ProcessStartInfo(App.GlobalVariable.ServerVariable.url_device) { UseShellExecute = true });
                        } else {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                {"Msg",msg }
                            });
                        }
                    } catch (Exception ex) {
                        // Any exception in the Google path, including network or parse failures,
                        // is shown as code 0 with the exception text.
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                            {"Msg",new CodeMsgModel() { code=0,msg=ex.Message} }
                        });
                    }
                } else if ($"{p}".Equals("QR")) {
                    // Calling Add_qrcodeAsync here starts the request before the dialog appears.
                    // LoadingView awaits it and, on Yes, returns the raw response under "request".
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        {"task",MbpInterface.Add_qrcodeAsync() }
                    }, async args => {
                        if (args.Result == ButtonResult.Yes) {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Msg);
                            if (Msg.code == 1) {
                                // The QR code encodes the device's open_udid at medium error
                                // correction, and the null-forgiving operator assumes Device is
                                // already set.
                                QRCodeData qrCode1 = new QRCodeGenerator().CreateQrCode(App.GlobalVariable.Device!.open_udid, QRCodeGenerator.ECCLevel.M);
                                // Renders 20 pixels per QR module.
                                var QRCodeGraphic = new QRCode(qrCode1).GetGraphic(20);
                                IntPtr hBitmap = QRCodeGraphic.GetHbitmap(); // 从 Bitmap 获取 HBITMAP 句柄
                                BitmapQR = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                DateTime codeTime = DateTime.Now;
                                // A non-null BitmapQR both shows the code and keeps this loop
                                // alive. Each pass awaits the server and then a 1 second delay, so
                                // passes take more than a second. At 121 seconds elapsed the image
                                // is cleared and the loop ends.
                                while (BitmapQR != null) {
                                    if (DateTime.Now - codeTime > new TimeSpan(0, 0, 120)) {
                                        BitmapQR = null;
                                        break;
                                    }
                                    string str1 = await MbpInterface.Login_qrcode_v2Async();
                                    UserInfoModel? u1 = IFHandle.Analyze<UserInfoModel>(str1, out CodeMsgModel Mess);
                                    if (u1 != null) {
                                        // False skips the main-window activation messages for the
                                        // QR and code paths.
                                        await CompleteLoginAsync(u1, str1, false);
                                        break;
                                    }
                                    await Task.Delay(1000);
                                }
                            } else {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                    {"Msg",Msg }
                                });
                            }
                        }
                    });
                } else if ($"{p}".Equals("Code")) {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
                        {"task",MbpInterface.Add_captchaAsync() }
                    }, async args => {
                        if (args.Result == ButtonResult.Yes) {
                            // The captcha response is parsed as a CodeMsgModel, and its code field
                            // is sent with every poll below.
                            CodeMsgModel? code = IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Msg);
                            if (code != null) {
                                CodeLoginCode = code;
                                DateTime codeTime = DateTime.Now;
                                // Works like the QR loop, with CodeLoginCode as the live flag and
                                // the same 120 second limit.
                                while (CodeLoginCode != null) {
                                    if (DateTime.Now - codeTime > new TimeSpan(0, 0, 120)) {
                                        CodeLoginCode = null;
                                        break;
                                    }
                                    string str = await MbpInterface.Login_captcha_v2Async(CodeLoginCode.code);
                                    UserInfoModel? jsonData = IFHandle.Analyze<UserInfoModel>(str, out CodeMsgModel Messa);
                                    if (jsonData != null) {
                                        await CompleteLoginAsync(jsonData, str, false);
                                        break;
                                    }
                                    await Task.Delay(1000);
                                }
                            } else {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters {
                                    {"Msg",Msg }
                                });
                            }
                        }
                    });
                }
            });
            // Cancels the active captcha first, otherwise the QR code. Setting the property to
            // null makes the matching loop exit at its next check.
            OthersCommand = new DelegateCommand(() => {
                if (CodeLoginCode != null) {
                    CodeLoginCode = null;
                    return;
                }
                if (BitmapQR != null) {
                    BitmapQR = null;
                    return;
                }
            });
        }
        private string _title = default!;
        public string Title {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        /// <summary>
        /// Null means no captcha login is in progress. The default! initializer only satisfies
        /// nullable analysis.
        /// </summary>
        private CodeMsgModel _codeLoginCode = default!;
        public CodeMsgModel CodeLoginCode {
            get { return _codeLoginCode; }
            set { SetProperty(ref _codeLoginCode, value); }
        }
        /// <summary>
        /// Null means no QR login is in progress.
        /// </summary>
        private BitmapSource _bitmapQR = default!;
        public BitmapSource BitmapQR {
            get { return _bitmapQR; }
            set { SetProperty(ref _bitmapQR, value); }
        }
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<object> LoginCommand { get; set; }
        public DelegateCommand OthersCommand { get; set; }

        /// <summary>
        /// Updates the session from the raw response only when one is given, then sets and persists
        /// the user, resets the logged-out flag, and awaits DeviceAsync before closing. An
        /// exception there propagates before RequestClose is raised.
        /// </summary>
        private async Task CompleteLoginAsync(UserInfoModel user, string? loginResponseJson, bool activateMain = true) {
            if (!string.IsNullOrEmpty(loginResponseJson)) {
                SessionStore.UpdateFromLoginResponse(loginResponseJson);
            }
            App.GlobalVariable.UserInfo = user;
            SessionStore.PersistUserInfo(user);
            IFHandle.ResetDeviceLoggedOutState();
            await MbpInterface.DeviceAsync();
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters {
                {"value",user}
            }));
            if (activateMain) {
                // Sends an Activate key, with a default value, once to the main window and once to
                // the CEF main window.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindow, new Dictionary<string, object> { { "Activate", default! } }));
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainCefWindow, new Dictionary<string, object> { { "Activate", default! } }));
            }
        }

        /// <summary>
        /// The dialog can always close, including while a poll loop is still running.
        /// </summary>
        public bool CanCloseDialog() {
            return true;
        }

        public void OnDialogClosed() {
        }

        /// <summary>
        /// Resets the title to empty each time the dialog opens, which the untitled-window fallback
        /// in the Google callback relies on.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters) {
            Title = string.Empty;
        }
    }
}
