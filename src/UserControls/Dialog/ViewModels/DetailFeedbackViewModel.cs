/*
 * Backs a single text-entry dialog. OnDialogOpened copies the "Title" parameter into Title. Save
 * closes with Yes and returns TextFeedback under "value", and Cancel closes with No and no
 * parameters.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class DetailFeedbackViewModel : BindableBase, IDialogAware
    {
        private string? _textFeedback;
        private string? _title;
        public DelegateCommand? SaveCommand { get; set; }
        public DelegateCommand? CancelCommand { get; set; }
        public string? TextFeedback
        {
            get { return _textFeedback; }
            set { SetProperty(ref _textFeedback, value); }
        }
        public string? Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public event Action<IDialogResult>? RequestClose;
        public DetailFeedbackViewModel()
        {
            SaveCommand = new DelegateCommand(() =>
            {
                var dialogParameters = new DialogParameters()
                {
                    { "value", TextFeedback }
                };
                // The text is returned exactly as entered, and may be null or empty; no validation
                // happens before closing.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, dialogParameters));
            });

            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }


        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Title raises change notification, so a view already bound when the dialog opens
            // picks up the caller's heading.
            Title = parameters.GetValue<string>("Title");
        }
    }
}
