/*
 * Lets the user pick a cover image, either a local file or the poster of a movie in a playlist.
 * The playlist's movies are paged in through the loading dialog. When the dialog opens,
 * OnDialogOpened loads page 1 of the playlist passed as "value". After that, MovieTvMoreCommand
 * appends 20-item pages as the list scrolls, until a short page marks the end. Both loaders
 * pre-increment IndexPage before the request and decrement it again when the loading dialog does
 * not return Yes or the reply does not parse.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Microsoft.Win32;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels;
internal class MovielistsSelectCoverViewModel : BindableBase, IDialogAware
{
    readonly IDialogService _dialog;
    public MovielistsSelectCoverViewModel(IDialogService dialog)
    {
        _dialog = dialog;
        CompleteCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("Close")) { RequestClose?.Invoke(new DialogResult(ButtonResult.Abort)); return; }
            if (p.Equals("Select"))
            {
                OpenFileDialog openFileDialog = new()
                {
                    Multiselect = false,
                    Title = "Choose poster to upload.",
                    Filter = "All Image Files|*.jpg;*.jpeg;*.png;*.bmp;",
                };
                // If the file dialog is cancelled, this dialog stays open.
                if (openFileDialog.ShowDialog() == true)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "value", openFileDialog.FileName } }));
                    return;
                }
            }
            else if (p is MTDetailModel model)
            {
                // Returns the cached image path that FileHelper.CacheImagePathFind gives for the
                // movie's poster, not the poster value itself.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "value", FileHelper.CacheImagePathFind(model.poster) } }));
            }
        });
        MovieTvMoreCommand = new DelegateCommand<object>(p =>
        {
            // Does nothing before the first page has loaded, since Playlist is still null, or
            // after the last page.
            if (Playlist != null && Loading.IsLastPage == false)
            {
                if (UIHelper.IsScrollToBottomOrHasSpace(p) == true)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_getAsync(Playlist.lid, ++Loading.IndexPage, 20) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            var obj = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out var msg);
                            if (obj != null)
                            {
                                // Appends to the existing Playlist's list instead of replacing
                                // Playlist, so items already shown stay in place.
                                Playlist.list.AddRange(obj.list);
                                if (obj.list.Count < 20) { Loading.IsLastPage = true; }
                                return;
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                            }
                        }
                        // Reached when the loading dialog does not return Yes or the reply does
                        // not parse. It undoes the pre-increment so the same page is retried.
                        Loading.IndexPage--;
                    });
                }
            }
        });
    }

    #region comm
    public DelegateCommand<object> CompleteCommand { get; set; }
    public DelegateCommand<object> MovieTvMoreCommand { get; set; }
    #endregion

    #region mvvm
    private string _title = "Select Cover";
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public event Action<IDialogResult> RequestClose;
    public LoadingMoreModel Loading { get => _loading ??= new(); set => SetProperty(ref _loading, value); } LoadingMoreModel _loading;
    public PlaylistDetailModel Playlist { get => _playlist; set => SetProperty(ref _playlist, value); } PlaylistDetailModel _playlist;
    #endregion

    #region func
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }
    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Any value that is not a PlaylistDetailModel loads nothing. Playlist then stays null, and
        // scrolling never loads more.
        var model = parameters.GetValue<object>("value") as PlaylistDetailModel;
        if (model != null)
        {
            // IndexPage goes from 0 to 1 here, so the first request is page 1 of the playlist's
            // lid.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_getAsync(model.lid, ++Loading.IndexPage, 20) } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    var obj = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out var msg);
                    if (obj != null)
                    {
                        // Replaces the whole Playlist with the page 1 result. Later pages are
                        // appended to its list.
                        Playlist = obj;
                        if (obj.list.Count < 20) { Loading.IsLastPage = true; }
                        return;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg } });
                    }
                }
                Loading.IndexPage--;
            });
        }
    }
    #endregion
}
