/*
 * Displays a title and message taken from the dialog parameters, and closes with a fixed result
 * from one of two commands.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels;
/// <summary>
/// Short message dialog. Confirm returns Yes and Close returns Abort.
/// </summary>
internal class NotesViewModel : BindableBase, IDialogAware
{
    public NotesViewModel()
    {
        ConfirmCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
        });

        CloseCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Abort));
        });
    }

    #region comm
    public DelegateCommand ConfirmCommand { get; }
    public DelegateCommand CloseCommand { get; }
    #endregion

    #region mvvm
    private string _title = "Notes";
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    private string _message = string.Empty;
    public string Message { get => _message; set => SetProperty(ref _message, value); }
    public event Action<IDialogResult> RequestClose;
    #endregion

    #region func
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // A missing, blank or whitespace-only title keeps the default "Notes".
        if (parameters.TryGetValue("title", out string title) && !string.IsNullOrWhiteSpace(title))
        {
            Title = title;
        }

        // "message" takes priority over "value", so "value" is read only when "message" is absent.
        // A null from either key becomes an empty string, so Message is never null.
        if (parameters.TryGetValue("message", out string message))
        {
            Message = message ?? string.Empty;
        }
        else if (parameters.TryGetValue("value", out message))
        {
            Message = message ?? string.Empty;
        }
    }
    #endregion
}
