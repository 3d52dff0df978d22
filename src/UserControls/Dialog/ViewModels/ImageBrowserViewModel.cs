/*
 * Backs an image viewer dialog that shows one Uri and, when given more than one path, steps
 * through them with wraparound. OnDialogOpened sets the starting image from "value" and keeps
 * "Paths" only when it has at least two entries. The browse commands find the current Uri's string
 * in Paths and move one step back or forward. StateSwitchCommand reloads the image after a resize
 * or closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Interface;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class ImageBrowserViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;

        public ImageBrowserViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            StateSwitchCommand = new DelegateCommand<object>(p =>
            {
                if (p is string command)
                {
                    switch (command)
                    {
                        case "SizeChanged":
                            {
                                if (Uri == null)
                                {
                                    break;
                                }
                                // An equal Uri would raise no change, so setting it to null first
                                // makes the binding reload the image at the new size.
                                string value = Uri.OriginalString;
                                this.Uri = null;
                                this.Uri = new Uri(value);
                                break;
                            }
                        case "Close":
                            {
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                break;
                            }
                    }

                }
            });
            ImageBrowseCommand = new DelegateCommand<object>(p =>
            {
                if (p is string command)
                {
                    if (command.Equals("Previous"))
                    {
                        // FindIndex gives -1 when the current image is not in the list. The result
                        // is null only when Paths is null, and then nothing happens.
                        var index = Paths?.FindIndex(x => x == Uri?.OriginalString);
                        if (index.HasValue)
                        {
                            // Adding Count keeps the index positive. With 3 paths, index 0 gives
                            // (0+3-1)%3 = 2, the last image.
                            Uri = new Uri(Paths[(index.Value + Paths.Count - 1) % Paths.Count]);
                        }
                    }
                    else if(command.Equals("Next"))
                    {
                        var index = Paths?.FindIndex(x => x == Uri?.OriginalString);
                        if (index.HasValue)
                        {
                            // With 3 paths, index 2 gives 3%3 = 0, wrapping to the first image. An
                            // index of -1 also gives 0.
                            Uri = new Uri(Paths[(index.Value + 1) % Paths.Count]);
                        }
                    }
                }
            });
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        public DelegateCommand<object> ImageBrowseCommand { get; set; }

        private WindowState windowState;

        public WindowState WindowState
        {
            get { return windowState; }
            set { SetProperty(ref windowState, value); }
        }

        private Uri _uri;

        public Uri Uri
        {
            get { return _uri; }
            set { SetProperty(ref _uri, value); }
        }

        private List<string> _paths;

        public List<string> Paths
        {
            get { return _paths; }
            set { SetProperty(ref _paths, value); }
        }

        public event Action<IDialogResult> RequestClose;
        public string Title { get; set; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.GetValue<object>("value") is string value && parameters.GetValue<object>("Paths") is List<string> paths)
            {
                Uri = new Uri(value);
                // A single image leaves Paths null, so Previous and Next do nothing.
                if (paths.Count > 1)
                {
                    Paths = paths;
                }
            }
            else
            {
                // Missing or mistyped parameters show a "Loading Failed" tooltip and leave Uri
                // unset.
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg",new CodeMsgModel{ code=0,msg="Loading Failed"}}
                }, null);
            }
        }
    }
}
