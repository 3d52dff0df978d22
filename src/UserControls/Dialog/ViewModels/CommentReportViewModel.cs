/*
 * Backs a dialog for choosing a reason to report a comment. When it opens, it raises the main
 * window's glass cover, fetches the reason list through the loading dialog, appends "Other" and
 * "Cancel" items and exposes the result as ReportType; closing lowers the cover.
 * FeedbackProblemsCommand turns the chosen item into the dialog result. A listed reason closes
 * with Yes and that item, "Cancel" closes with No, and "Other" opens a free-text feedback dialog
 * whose text becomes a new item with id 0.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class CommentReportViewModel : BindableBase, IDialogAware
    {
        public CommentReportViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;

            FeedbackProblemsCommand = new DelegateCommand<object>((p) =>
            {
                // Any parameter that is not a report item, including null, closes with No.
                if (p is CommentReportTypeItemModel _model)
                {
                    // The "Other" item gets id 0 only from the int default, because OnDialogOpened
                    // sets just its reason.
                    if (_model.id == 0)
                    {
                        // The key is the literal "Title" through nameof, and the value "report" is
                        // passed to the feedback dialog.
                        _dialog.ShowDialog(PrismManager.DetailFeedbackView, new DialogParameters
                        {
                            {nameof(Title),"report"}
                        }, (args) =>
                        {
                            // If the feedback dialog does not return Yes with text, this dialog
                            // stays open so another reason can be picked.
                            if (args.Result == ButtonResult.Yes)
                            {
                                string? reason = args.Parameters.GetValue<string>("value");
                                if (reason != null)
                                {
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters { { "value", new CommentReportTypeItemModel { id = 0, reason = reason } } }));
                                }
                            }
                        });
                    }
                    else if (_model.id == -1)
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    }
                    else
                    {
                        // A server reason is returned as the same model instance under "value".
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters { { "value", _model } }));
                    }
                }
                else
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });
        }
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        private CommentReportTypeModel _reportType;
        public CommentReportTypeModel ReportType
        {
            get { return _reportType; }
            set { SetProperty(ref _reportType, value); }
        }

        /// <summary>
        /// 反馈问题
        /// </summary>
        public DelegateCommand<object> FeedbackProblemsCommand { get; set; }

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() { return true; }
        /// <summary>
        /// Lowers the glass cover raised in OnDialogOpened, whatever the dialog's result.
        /// </summary>
        public void OnDialogClosed() => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
        {
            {"HasGlassCover",false}
        }));
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
            {
                {"HasGlassCover",true}
            }));
            // The request task is created here and handed to the loading dialog, which returns the
            // response text under "request".
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task", MbpInterface.Comment_reason_listAsync() }
            }, args =>
            {
                if (args.Result == ButtonResult.Yes)//正常请求
                {
                    var status = IFHandle.Analyze<CommentReportTypeModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                    if (status != null)
                    {
                        // A parsed body is used only when the code is 1; any other code shows the
                        // server message as a tooltip and closes this dialog with No.
                        if (msg.code == 1)
                        {
                            // The extra items are added after the server reasons, so Other and
                            // Cancel come last.
                            status.list.Add(new CommentReportTypeItemModel() { reason = "Other" });
                            status.list.Add(new CommentReportTypeItemModel { id = -1, reason = "Cancel" });
                            ReportType = status;
                        }
                        else
                        {
                            var dialogParameters = new DialogParameters
                                    {
                                        { "Msg", msg },
                                    };
                            _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters, null);
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        }
                    }
                    else
                    {
                        // An unparseable response closes without a message. A load that ends
                        // without Yes leaves the dialog open with ReportType still unset.
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    }
                }
            });
        }
    }
}
