/*
 * Backs the screen for creating or editing a playlist: it holds the playlist, its paged item list
 * and the items removed during this edit, and exposes commands that the view binds to.
 * OnNavigatedTo loads the first page of an existing playlist through the loading dialog and
 * replaces Playlist. Scrolling, searching, removing and drag-and-drop then change Playlist.list in
 * memory. EditCommand later saves everything in one call: PlaylistsAsync when lid is 0, or
 * Playlists_video_sort_v2Async with DeleteList otherwise. After a successful save or delete,
 * messages to the main window view model switch regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.Collections.ObjectModel;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalroTia.Resources.Extensions;
using static System.Net.Mime.MediaTypeNames;
using System.Xml.Linq;
using System.Runtime.Intrinsics.Arm;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.ViewModels
{
    internal class MovielistsEditViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created lazily so the paging state (IndexPage, IsLastPage) exists before the first
            // load increments the page.
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }

        private PlaylistDetailModel _playlist;
        public PlaylistDetailModel Playlist
        {
            // Lazily creates an empty playlist with non-null list and imgArr, so the bindings,
            // Insert and Any calls work before navigation supplies real data, for example when a
            // new playlist is being created.
            get { return _playlist ?? (_playlist = new PlaylistDetailModel { list = new ObservableCollection<MTDetailModel>(), imgArr = new ObservableCollection<string>() }); }
            set { SetProperty(ref _playlist, value); }
        }

        /// <summary>
        /// Collects a box_type and mid entry for each item removed with DeleteMovieCommand. It is
        /// only sent to the server when an existing playlist is saved.
        /// </summary>
        private List<MTDetailVideoModel> DeleteList { get; set; } = new List<MTDetailVideoModel>();

        public MovielistsEditViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            // The command parameter selects the action: "Image", "Save" or "Delete". Any other
            // value does nothing.
            EditCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Image"))
                {
                    // A playlist with lid 0 has no server copy yet, so its poster comes from a
                    // local file. Existing playlists pick a cover through the select-cover dialog
                    // instead.
                    if (Playlist.lid == 0)
                    {
                        OpenFileDialog dialog = new OpenFileDialog { Title = "Choose poster to upload.", Multiselect = false, Filter = "All Image Files|*.jpg;*.jpeg;*.png;*.bmp;" };
                        if (dialog.ShowDialog() == true)
                            Playlist.imgArr.Insert(0, dialog.FileName);
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.MovielistsSelectCoverView, new DialogParameters { { "value", Playlist } }, args =>
                        {
                            if (args.Result == ButtonResult.OK)
                                Playlist.imgArr.Insert(0, args.Parameters.GetValue<string>("value"));
                        });
                    }
                }
                else if (p.Equals("Save"))
                {
                    // Saving stops with a tooltip before any request if the name is empty or
                    // whitespace only.
                    if (string.IsNullOrWhiteSpace(Playlist.name))
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = -1, msg = "Please input title." } } });
                        return;
                    }

                    if (Playlist.lid == 0)
                    {
                        // The loading dialog receives the already-started task and reports back
                        // through the callback. Only a Yes result carries the "request" string
                        // that is analyzed below.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            {
                                "task", MbpInterface.PlaylistsAsync(
                                    Playlist.name,
                                    (from detail in Playlist.list.Cast<MTDetailModel>()
                                    select new MTDetailVideoModel
                                    {
                                        // Each list entry is reduced to box_type, its id sent as
                                        // mid, and mark.
                                        box_type = detail.box_type,
                                        mid = detail.id,
                                        mark= detail.mark,
                                    }).ToArray(),
                                    Playlist.desc ?? string.Empty,
                                    Playlist.status,
                                    Playlist.lid,
                                    File.Exists(Playlist.imgArr.FirstOrDefault()) ? new FileInfo(Playlist.imgArr.First()) : null
                                )
                            }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var playlist = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                                // A non-null result is the created playlist. The first message
                                // opens its detail view, and the second switches the main region
                                // to the movie lists with "Mine".
                                if (playlist != null)
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView }, { "value", playlist } }));
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.MovielistsView }, { "value", "Mine" } }));
                                }
                                else
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                        });
                    }
                    else
                    {
                        // The cover upload runs only when the first imgArr entry is a local file
                        // that exists. A value returned by the select-cover dialog that is not
                        // such a file is not uploaded.
                        if (File.Exists(Playlist.imgArr.FirstOrDefault()))
                            MbpInterface.Playlists_upload_coverAsync(Playlist.lid, new FileInfo(Playlist.imgArr.First()));

                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                        {
                            { "task", MbpInterface.Playlists_video_sort_v2Async(Playlist.lid, Playlist.name, Playlist.desc ?? string.Empty, Playlist.status, (from detail in Playlist.list.Cast<MTDetailModel>()
                                select new MTDetailVideoModel()
                                {
                                    box_type = detail.box_type,
                                    mid = detail.id,
                                    mark = detail.mark ??= string.Empty
                                } ).ToList(), DeleteList) }
                        }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                                // A code of 1 counts as success. In that case the local Playlist
                                // object, not a server copy, is passed to the detail view.
                                if (model.code == 1)
                                {
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.PlaylistDetailView }, { "value", Playlist }}));
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.MovielistsView }, { "value", "Mine" } }));
                                }
                                else
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                        });
                    }
                }
                else if (p.Equals("Delete"))
                {
                    // Sends "del" for the current lid. On success, only the switch back to the
                    // "Mine" movie lists is published.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_updateAsync(Playlist.lid, "del") } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                            if (model.code == 1)
                                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.MovielistsView }, { "value", "Mine" } }));
                            else
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                        }
                    });
                }
            });

            SearchCommand = new DelegateCommand<object>(p =>
            {
                // The search dialog gets the command parameter as its "value" and returns a List
                // of MTDetailModel on OK.
                _dialog.ShowDialog(PrismManager.MovielistsSearchView, new DialogParameters { { "value", p } }, args =>
                {
                    if (args.Result == ButtonResult.OK)
                    {
                        var result = args.Parameters.GetValue<List<MTDetailModel>>("value");
                        if (result != null)
                            foreach (var item in result)
                            {
                                // Duplicates are skipped by id. For example, if the list holds ids
                                // 5 and 9 and the result holds 9 and 12, only 12 is inserted at
                                // the front and count rises by one.
                                if (!Playlist.list.Any(x => x.id == item.id))
                                {
                                    Playlist.list.Insert(0, item);
                                    Playlist.count++;
                                }
                            }
                    }
                });
            });

            DeleteMovieCommand = new DelegateCommand<object>(p =>
            {
                if (p is MTDetailModel movieTv)
                {
                    // Only box_type and id are recorded for the server. The item leaves the
                    // visible list now, but the deletion is only persisted by the later save.
                    DeleteList.Add(new MTDetailVideoModel() { box_type = movieTv.box_type, mid = movieTv.id });
                    Playlist.list.Remove(movieTv);
                    Playlist.count--;
                }
            });
            MovieTvMoreCommand = new DelegateCommand<object>(p => 
            {
                // Paging happens only for a saved playlist (lid > 0), before the last page has
                // been reached, and when UIHelper reports the view is at the bottom or has free
                // space.
                if (Playlist.lid > 0 && !Loading.IsLastPage && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    if (p is ScrollChangedEventArgs eventArgs && eventArgs.Source is ScrollViewer)
                    {
                        // IndexPage is incremented before the request, so the page after the one
                        // already loaded is fetched with a page size of 20.
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_getAsync(Playlist.lid, ++Loading.IndexPage, 20) } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var playlist = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                                if (playlist != null)
                                {
                                    Playlist.list.AddRange(playlist.list);
                                    // A page shorter than the page size of 20 means no more pages.
                                    // For example, 13 items set IsLastPage and stop further
                                    // requests.
                                    if (playlist.list.Count < 20)
                                        Loading.IsLastPage = true;
                                    return;
                                }
                                else
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                            // Reached on failure or when the dialog does not return Yes. Undoing
                            // the increment makes the next scroll ask for the same page again.
                            --Loading.IndexPage;
                        });
                    }
                }
            });

            // Captured by both mouse closures: the mouse-down handler stores the press position
            // and the move handler measures the drag distance from it.
            Point pre = default;
            ListViewItemMouseDownCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseButtonEventArgs eventArgs && eventArgs.ChangedButton == MouseButton.Left)
                    pre = eventArgs.GetPosition(null);
            });
            ListViewItemMouseMoveCommand = new DelegateCommand<object>(p =>
            {
                if (p is MouseEventArgs eventArgs && eventArgs.LeftButton == MouseButtonState.Pressed)
                {
                    // A drag starts only once the pointer has moved farther than the system
                    // minimum drag distance on either axis. This keeps an ordinary click from
                    // becoming a drag.
                    Vector v = pre - eventArgs.GetPosition(null);
                    if (Math.Abs(v.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(v.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (eventArgs.Source is FrameworkElement control)
                            DragDrop.DoDragDrop(control, control.DataContext, DragDropEffects.Move);
                    }
                }
            });
            ListViewItemDropCommand = new DelegateCommand<object>(p =>
            {
                if (p is DragEventArgs eventArgs)
                {
                    if (eventArgs.Data.GetData(typeof(MTDetailModel)) is MTDetailModel msg1)
                    {
                        if (eventArgs.Source is FrameworkElement { DataContext: MTDetailModel msg2 })
                        {
                            // The target index is read before the dragged item is removed. Example
                            // with [A,B,C]: dropping A on C gives index 2, removal leaves [B,C],
                            // and inserting gives [B,C,A]. Dropping C on A gives index 0 and
                            // [C,A,B].
                            int index = Playlist.list.IndexOf(msg2);
                            Playlist.list.Remove(msg1);
                            Playlist.list.Insert(index, msg1);
                        }
                    }
                }
            });
        }

        public DelegateCommand<object> EditCommand { get; set; }
        public DelegateCommand<object> SearchCommand { get; set; }

        public DelegateCommand<object> DeleteMovieCommand { get; set; }
        public DelegateCommand<object> MovieTvMoreCommand { get; set; }

        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseMoveCommand { get; set; }
        public DelegateCommand<object> ListViewItemDropCommand { get; set; }

        #region INavigationAware相关实现
        /// <summary>
        /// False lets Prism remove this view from the region when navigating away, so no edit state
        /// survives to the next visit.
        /// </summary>
        public bool KeepAlive => false;

        // 外部导航到此之前判断是否放行
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false makes Prism create a new instance for every navigation instead of
            // reusing this one.
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        // 初始化数据
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only a PlaylistDetailModel parameter triggers a load. Without one, the lazily
            // created empty Playlist remains, which is the create case.
            if (navigationContext.Parameters.GetValue<object>("value") is PlaylistDetailModel message)
            {
                // Uses the same pre-increment of IndexPage as paging, requesting 20 items for the
                // given lid.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Playlists_getAsync(message.lid, ++Loading.IndexPage, 20) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var playlist = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                        if (playlist != null)
                        {
                            // The whole Playlist is replaced, which raises the change notification
                            // so bindings pick up the loaded list and images.
                            Playlist = playlist;
                            if (playlist.list.Count < 20)
                                Loading.IsLastPage = true;
                            return;
                        }
                        else
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                    }
                    // Runs when the load fails or is not confirmed, undoing the page increment so
                    // a later request starts from the same page.
                    --Loading.IndexPage;
                });
            }
        }
        #endregion
    }
}
