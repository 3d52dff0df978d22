/*
 * Backs a dialog that asks for a new playlist name. Save closes with Yes and returns PlaylistName
 * under "value", and Cancel closes with No. OnDialogOpened reads no parameters, so Title stays
 * empty unless it is set elsewhere.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class DetailNewPlaylistViewModel : BindableBase, IDialogAware
    {
        private string? _playlistName;
        /// <summary>
        /// Starts empty rather than null, so a bound heading shows nothing instead of a null value.
        /// </summary>
        private string? _title= string.Empty;
        public DelegateCommand? SaveCommand { get; set; }
        public DelegateCommand? CancelCommand { get; set; }
        public string? PlaylistName
        {
            get { return _playlistName; }
            set { SetProperty(ref _playlistName, value); }
        }
        public string? Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public event Action<IDialogResult>? RequestClose;
        public DetailNewPlaylistViewModel()
        {
            SaveCommand = new DelegateCommand(() =>
            {
                var dialogParameters = new DialogParameters()
                {
                    { "value", PlaylistName }
                };
                // The name is returned as typed; a null or blank name still closes with Yes, so
                // callers must check it.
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
        }
    }
}
