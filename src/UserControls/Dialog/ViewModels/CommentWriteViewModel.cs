/*
 * Backs a Prism dialog for writing a comment with up to four attached image files, optionally tied
 * to an existing comment passed in as Comment. OnDialogOpened asks the main window to show a glass
 * cover and stores Detail and Comment, and OnDialogClosed asks it to remove the cover. The view
 * drives the commands. SendCommentCommand first uploads the images through a LoadingView dialog
 * and collects their ids. It then flattens the RichTextBox into a string with [@]tag[/@] mention
 * markers and posts it together with the ids. Every exit goes through RequestClose: OK carries the
 * posted CommentModel, and Cancel covers discarding, closing and a failed post.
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
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    class CommentWriteViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        public CommentWriteViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Takes three kinds of input: the string "Loaded", the editor RichTextBox when the
            // user asks to leave, and the string "Close".
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Loaded"))
                {
                     // Only announces the load to listeners keyed to CommentWriteView, with a null
                     // payload value.
                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object> { { "Loaded", null } }));
                }
                else if (p is RichTextBox rtb)
                {
                    string str = string.Empty;
                    // Serializes the document the same way SendCommentCommand does, so the draft
                    // counts as non-empty exactly when the text to be sent would be non-empty.
                    foreach (var block in rtb.Document.Blocks.ToList())
                    {
                        if (block is Paragraph paragraph)
                        {
                            foreach (var inline in paragraph.Inlines.ToList())
                            {
                                if (inline is Run run)
                                {
                                    // A Run is appended directly when nothing but whitespace has
                                    // been written yet or the text ends in a mention marker.
                                    // Otherwise a newline comes first. For example, the Runs "Hi"
                                    // and "yo" give "Hi\nyo", while "Hi", a mention tagged 7 and "
                                    // yo" give "Hi[@]7[/@] yo".
                                    if (string.IsNullOrWhiteSpace(str) || str.LastOrDefault() == ']')
                                        str += run.Text;
                                    else
                                    {
                                        str += "\n";
                                        str += run.Text;
                                    }
                                }
                                else if (inline is InlineUIContainer inlineUIContainer)
                                {
                                    // A mention is an InlineUIContainer holding a TextBlock, and
                                    // its Tag is written between [@] and [/@]. Any other inline
                                    // content is dropped.
                                    if (inlineUIContainer.Child is TextBlock child)
                                        str += $"[@]{child.Tag}[/@]";
                                }
                            }
                        }
                    }

                    // A non-empty draft needs a Yes in the confirmation dialog before the dialog
                    // closes. Any other answer leaves the editor open.
                    if (str.Length > 0)
                        _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "discard the content being edited" }, }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                        });
                    else
                        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else if (p.Equals("Close"))
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel, new DialogParameters { { "value", "CloseAll" } }));
            });

            CommentImageCommand = new DelegateCommand<object>(p =>
            {
                if (p is ImglistItem img)
                    _dialog.ShowDialog(PrismManager.ImageBrowserView, new DialogParameters { { "value", img.url }, { "Paths", (Comment?.img_list ?? new List<ImglistItem>()).Cast<ImglistItem>().Select(img => img.url).ToList() } });
            });

            // A string parameter is the path of an attachment to remove. Any other parameter opens
            // the file picker to add attachments.
            AddCommentImgCommand = new DelegateCommand<object>(p =>
            {
                if (p is string path)
                {
                    Images?.Remove(path);
                    // An empty collection is set back to null, so a null Images means there are no
                    // attachments.
                    if (Images?.Count == 0)
                        Images = null;
                }
                else
                {
                    Microsoft.Win32.OpenFileDialog openFileDialog = new()
                    {
                        Title = "Choose avatar to upload.",
                        Filter = "All Image Files|*.bmp;*.ico;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff",
                        Multiselect = true
                    };
                    if (openFileDialog.ShowDialog() == true)
                    {
                        if (Images == null)
                            Images = new ObservableCollection<string>();
                        foreach (string item in openFileDialog.FileNames)
                        {
                            // Files are added in the picker's order until four are attached. At
                            // the next file a tooltip is shown and the rest of the selection is
                            // skipped. For example, with 3 attached and 3 picked, one is added and
                            // two are dropped.
                            if (Images.Count < 4)
                                Images.Add(item);
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = "Add up to four images." } } });
                                return;
                            }
                        }
                    }
                }
            });

            CommentContentChangedCommand = new DelegateCommand<object>(p =>
            {
                // Recounts the characters on every text change of the editor.
                if (p is TextChangedEventArgs e)
                {
                    if (e.OriginalSource is RichTextBox rtb)
                    {
                        FlowDocument flowDocument = rtb.Document;
                        if (flowDocument != null)
                        {
                            string str = string.Empty;
                            foreach (var block in flowDocument.Blocks.ToList())
                            {
                                if (block is Paragraph paragraph)
                                {
                                    foreach (var inline in paragraph.Inlines.ToList())
                                    {
                                        if (inline is Run run)
                                        {
                                            // Unlike the serialization used for sending, this adds
                                            // no newline between Runs, so CommentLength does not
                                            // count the separators that the sent text would
                                            // contain.
                                            str += run.Text;
                                        }
                                        else if (inline is InlineUIContainer inlineUIContainer)
                                        {
                                            if (inlineUIContainer.Child is TextBlock child)
                                                str += $"[@]{child.Tag}[/@]";
                                        }
                                    }
                                }
                            }
                            if (str.Length != CommentLength)
                                CommentLength = str.Length;
                        }
                    }
                }
            });

            SendCommentCommand = new DelegateCommand<object>(p =>
            {
                if (p is RichTextBox rtb)
                {
                    // Tells listeners keyed to CommentWriteView that send was pressed, before any
                    // upload starts.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentWriteView, new Dictionary<string, object> { { "BtnSend", null }, }));
                    List<string> img_ids = new();
                    bool imagesUploaded = true;
                    if (Images?.Count > 0)
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", Images.Cast<string>().Select(path => MbpInterface.Comment_uploadAsync(Detail, new FileInfo(path))).ToArray() } }, args =>
                        {
                            imagesUploaded = args.Result == ButtonResult.Yes;
                            if (imagesUploaded)
                            {
                                // A single failed upload shows its code and stops processing the
                                // rest of the results; the comment is then not posted.
                                foreach (var result in args.Parameters.GetValue<string[]>("requests"))
                                {
                                    // Each response is parsed for an ImglistItem under the "img"
                                    // key. When parsing fails, code carries the value shown in the
                                    // tooltip.
                                    var img = IFHandle.Analyze<ImglistItem>(result, out var code, "img");
                                    if (img != null)
                                        img_ids.Add(img.img_id);
                                    else
                                    {
                                        // The tooltip is shown through the application dispatcher,
                                        // so it opens on the UI thread.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } });
                                        });
                                        imagesUploaded = false;
                                        // Returns only from the callback. The flag set just above
                                        // is then checked after ShowDialog returns.
                                        return;
                                    }
                                }
                            }
                        });
                    // A failed or cancelled upload keeps the draft open instead of posting it
                    // without its images.
                    if (!imagesUploaded)
                        return;

                    string str = string.Empty;
                    foreach (var block in rtb.Document.Blocks.ToList())
                    {
                        if (block is Paragraph paragraph)
                        {
                            foreach (var inline in paragraph.Inlines.ToList())
                            {
                                if (inline is Run run)
                                {
                                    if (string.IsNullOrWhiteSpace(str) || str.LastOrDefault() == ']')
                                        str += run.Text;
                                    else
                                    {
                                        str += "\n";
                                        str += run.Text;
                                    }
                                }
                                else if (inline is InlineUIContainer inlineUIContainer)
                                {
                                    if (inlineUIContainer.Child is TextBlock child)
                                        str += $"[@]{child.Tag}[/@]";
                                }
                            }
                        }
                    }

                    // Posts the text together with Comment's comment_id, or 0 when no Comment was
                    // passed in, and the collected image ids. With no attachments, img_ids is an
                    // empty list.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.CommentAsync(Detail, str, Comment?.comment_id ?? 0, img_ids) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // A response that parses as a CommentModel closes the dialog with OK
                            // and hands the model to the caller. A response that does not parse
                            // shows its code and closes with Cancel. If the loading dialog does
                            // not return Yes, the editor stays open.
                            if (IFHandle.Analyze<CommentModel>(args.Parameters.GetValue<string>("request"), out var code) is CommentModel model)
                                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "value", model } }));
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } });
                                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                            }
                        }
                    });
                }
            });

            FileCommentCommand = new DelegateCommand<object>(p =>
            {
                // Only Ctrl+Enter (either Ctrl key) sends. It passes the editor that raised the
                // key event, so the send path matches the send button.
                if (p is KeyEventArgs e && e.Key == Key.Enter)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        if (e.OriginalSource is RichTextBox rtb)
                            SendCommentCommand.Execute(rtb);
                    }
                }
            });
        }

        /// <summary>
        /// An object read from the dialog parameters and passed unchanged to both the image upload
        /// and the comment call.
        /// </summary>
        public object Detail
        {
            get => _detail;
            set => SetProperty(ref _detail, value);
        }
        /// <summary>
        /// Set only when the caller also supplied Detail. It provides the comment_id for the post
        /// and the img_list for the image browser.
        /// </summary>
        public CommentModel Comment
        {
            get => _comment;
            set => SetProperty(ref _comment, value);
        }
        /// <summary>
        /// Local file paths of the attachments, capped at four by AddCommentImgCommand. Null when
        /// there are none.
        /// </summary>
        public ObservableCollection<string> Images
        {
            get => _images;
            set => SetProperty(ref _images, value);
        }
        /// <summary>
        /// Updated by CommentContentChangedCommand only when the count actually changes.
        /// </summary>
        public int CommentLength
        {
            get => _commentLenth;
            set => SetProperty(ref _commentLenth, value);
        }

        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Raised by the commands to close the dialog. The null-conditional calls make raising it
        /// harmless when nothing is subscribed.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> CommentImageCommand { get; set; }
        public DelegateCommand<object> AddCommentImgCommand { get; set; }
        public DelegateCommand<object> SendCommentCommand { get; set; }
        public DelegateCommand<object> CommentContentChangedCommand { get; set; }
        public DelegateCommand<object> FileCommentCommand { get; set; }

        private object _detail;
        private CommentModel _comment;
        private ObservableCollection<string> _images;
        private int _commentLenth;

        /// <summary>
        /// Closing is never blocked here. The discard confirmation exists only in the RichTextBox
        /// branch of StateSwitchCommand.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
            // Undoes the glass cover requested in OnDialogOpened.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "HasGlassCover", false }, }));
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "HasGlassCover", true }, }));
            // Comment is read only when Detail is present. Without Detail, both properties keep
            // their current values.
            if (parameters.GetValue<object>("Detail") is object detail)
            {
                Detail = detail;
                if (parameters.GetValue<object>("Comment") is CommentModel comment)
                    Comment = comment;
            }
        }
    }
}
