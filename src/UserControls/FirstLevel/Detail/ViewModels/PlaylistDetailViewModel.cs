/*
 * Backs a playlist detail page. On navigation it fetches the playlist named by the "value"
 * parameter, and its commands page through the titles, re-sort them, play a chosen or random
 * title, toggle the favourite flag, share, export and open other pages. Page changes go out as
 * MessageSentEvent messages addressed to the main window view model, keyed by the main region
 * name. Loading-dialog calls pass a pending request as "task" and read the response text back as
 * "request", which IFHandle.Analyze turns into a model plus a CodeMsgModel used for error
 * tooltips. Loading.IndexPage and IsLastPage hold the paging state: navigation and load-more
 * advance the page, and sorting resets it.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
    /// <summary>
    /// KeepAlive and IsNavigationTarget both return false, so each navigation to this page gets a
    /// new instance with fresh paging state, and the instance is dropped from the region once the
    /// page is left.
    /// </summary>
    internal class PlaylistDetailViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// 事件聚合器
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Shows the loading, tooltip, confirmation and export dialogs; the loading dialog also
        /// runs the request tasks handed to it.
        /// </summary>
        private readonly IDialogService _dialog;
        /// <summary>
        /// Handed to PlayerWindowFactory.Create when a title is played.
        /// </summary>
        private readonly IContainerExtension _container;

        /// <summary>
        /// Chooses the request that load-more sends. Values 0 to 6 follow the same order as the
        /// sort strings in MovieTvOrderCommand: 0 is Default, then name ascending, name descending,
        /// newest added, oldest added, newest released and oldest released. MovieTvOrderCommand
        /// does not set this property.
        /// </summary>
        public int OrderIndex { get; set; }
        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created on first read, so IndexPage can be incremented in OnNavigatedTo before
            // anything has assigned Loading.
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }
        private PlaylistDetailModel _playlist;
        /// <summary>
        /// 获取详情
        /// </summary>
        public PlaylistDetailModel Playlist
        {
            get { return _playlist; }
            set { SetProperty(ref _playlist, value); }
        }

        public PlaylistDetailViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            _container = container;
            CloseCommand = new DelegateCommand(() =>
            {
                // Asks the main window view model to go back in the main region instead of
                // navigating through the region manager here.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, "GoBack" } }));
            });
            //跳转详情页
            NavigateToDetailCommand = new DelegateCommand<object>((p) =>
            {
                if (p is MTDetailModel model)
                {
                    // A box_type of 1 opens the movie view, and any other value opens the TV view.
                    // The clicked model travels as "value".
                    string detailView = model.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, detailView }, { "value", model } }));
                }
            });

            //加载更多
            MovieTvMoreCommand = new DelegateCommand<object>((p) =>
            {
                //一开始是空状态一直触发加载更多的方法。设置一下状态让一开始不会触发加载更多。
                if (Playlist != null && !Loading.IsLastPage)
                {
                    // This check runs before the page counter changes, so a scroll that is not
                    // near the bottom costs no page number.
                    if (!UIHelper.IsScrollToBottomOrHasSpace(p))
                    {
                        return;
                    }
                    // The pre-increment sits inside each real arm, so the default arm leaves
                    // IndexPage as it is. Example: with IndexPage 2 and OrderIndex 3, page 3 is
                    // requested sorted by add_time descending, and IndexPage becomes 3.
                    var task = OrderIndex switch
                    {
                        0 => MbpInterface.Playlists_getAsync(Playlist.lid, ++Loading.IndexPage),
                        1 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "name", ++Loading.IndexPage),
                        2 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "name", ++Loading.IndexPage),
                        3 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "add_time", ++Loading.IndexPage),
                        4 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "add_time", ++Loading.IndexPage),
                        5 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "released", ++Loading.IndexPage),
                        6 => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "released", ++Loading.IndexPage),
                        _ => new Task<string>(()=>"")
                    };
                    // The loading dialog runs the task. Only a Yes result carries the response
                    // text back under "request".
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", task } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            PlaylistDetailModel? result = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                            if (result != null)
                            {
                                // A non-empty page is appended to the current list. An empty page
                                // sets IsLastPage, and the guard above then stops any further
                                // requests.
                                if (result.list.Count > 0)
                                {
                                    Playlist.list.AddRange(result.list);
                                }
                                else
                                {
                                    Loading.IsLastPage = true;
                                }
                            }
                            else
                            {
                                // The increment is undone so the same page is requested again on
                                // the next scroll, then the parsed error is shown.
                                Loading.IndexPage--;
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } });
                            }
                        }
                        else
                        {
                            // Any result other than Yes also rolls the page back, so no page
                            // number is skipped.
                            Loading.IndexPage--;
                        }
                    });
                }
            });

            //排序
            MovieTvOrderCommand = new DelegateCommand<object>(async (p) =>
            {
                if (Playlist != null)
                {
                    await Task.Delay(200);
                    if (p is string order)
                    {
                        // Every sort fetches the first page again. Default asks for page 1
                        // explicitly, and the v3 calls pass no page argument.
                        var task = order switch
                        {
                            "Default" => MbpInterface.Playlists_getAsync(Playlist.lid, 1),
                            "Name from A-Z" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "name"),
                            "Name from Z-A" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "name"),
                            "Lastest Added" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "add_time"),
                            "Earliest Added" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "add_time"),
                            "Lastest Released" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "desc", "released"),
                            "Earliest Released" => MbpInterface.Playlists_get_v3Async(Playlist.lid, "asc", "released"),
                            _ => new Task<string>(()=>"")
                        };
                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", task } }, args =>
                        {
                            if (args.Result == ButtonResult.Yes)
                            {
                                PlaylistDetailModel? result = IFHandle.Analyze<PlaylistDetailModel>(args.Parameters.GetValue<string>("request"), out CodeMsgModel codeMsg);
                                if (result != null)
                                {
                                    // Replaces the whole playlist instead of appending to it.
                                    // Paging is reset so the next load-more requests page 2 with
                                    // IsLastPage cleared.
                                    Playlist = result;
                                    Loading.IndexPage = 1;
                                    Loading.IsLastPage = false;
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } });
                                }
                            }
                        });
                    }
                }
            });

            RandomPlayCommand = new DelegateCommand<object>((p) =>
            {
                if (Playlist != null)
                {
                    DialogParameters globalParams;
                    // A title passed in is played directly. With no title, one is picked at random
                    // from the loaded list, and an empty list returns without opening any dialog.
                    if (p is MTDetailModel sourceModel)
                    {
                        globalParams = new DialogParameters { { "downloadurl", null }, { "MTDetail", sourceModel } };
                    }
                    else
                    {
                        if (Playlist.list.Count == 0)
                        {
                            return;
                        }
                        // Next(Count) returns 0 to Count-1, so with five loaded titles the index
                        // is 0 to 4.
                        globalParams = new DialogParameters { { "downloadurl", null }, { "MTDetail", Playlist.list[new Random().Next(Playlist.list.Count)] } };
                    };
                    // The loading dialog starts with "downloadurl" set to null and the chosen
                    // "MTDetail". On Yes it returns the title, episode and quality list that are
                    // forwarded to the player.
                    _dialog.ShowDialog(PrismManager.LoadingView, globalParams, arg =>
                    {
                        if (arg.Result == ButtonResult.Yes && arg.Parameters is DialogParameters param)
                        {
                            var _mtDetail = param.GetValue<MTDetailModel>("MTDetail");
                            var _episode = param.GetValue<EpisodeItem>("Episode");
                            var _qualityLst = param.GetValue<QualityLstModel>("QualityLst");
                            // Any current playback is told to close before a new player window is
                            // created. The MediaPlay message is published only after the window
                            // exists and has the region manager attached.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object> { { "Close", null } }));
                            var playerWindow = PlayerWindowFactory.Create(_container);
                            // Gives the new window the shared region manager so regions inside it
                            // can be resolved.
                            RegionManager.SetRegionManager(playerWindow, _regionManager);
                            HandyControl.Tools.WindowHelper.SetWindowToForeground(playerWindow);
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>
                            {
                                { "MediaPlay", null },
                                { "MTDetail", _mtDetail },
                                { "Episode", _episode },
                                { "QualityLst", _qualityLst }
                            }));
                        }
                    });
                }
            });
            //打开排行
            PlaylistRankCommand = new DelegateCommand<object>((p) =>
            {
                // Opens the rank page with a null "value".
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.PlaylistRankView }, { "value", null } }));
            });

            //喜爱
            FavoriteCommand = new DelegateCommand<object>(async (p) =>
            {
                if (Playlist != null)
                {
                    // Flips the flag. A current 0 sends "add" and becomes 1, and any other value
                    // sends "del" and becomes 0. Example: is_collect 1 with collect_num 10 ends at
                    // 0 and 9 on success.
                    int is_collect = Playlist.is_collect == 0 ? 1 : 0;
                    _ = IFHandle.Analyze<object>(await MbpInterface.Playlists_collectAsync(Playlist.lid, is_collect == 0 ? "del" : "add"), out CodeMsgModel codeMsg);
                    // Local state changes only when code is 1. Any other code leaves the flag and
                    // the count untouched and shows the message.
                    if (codeMsg.code == 1)
                    {
                        Playlist.is_collect = is_collect;
                        if (is_collect == 0)
                        {
                            Playlist.collect_num--;
                        }
                        else
                        {
                            Playlist.collect_num++;
                        }
                    }
                    else
                    {
                        DialogParameters param = new() { { "Msg", codeMsg } };
                        _dialog.ShowDialog(PrismManager.TooltipView, param);
                    }
                }
            });

            //分享链接
            ShareLinkCommand = new DelegateCommand<object>(async (p) =>
            {
                if (Playlist != null)
                {
                    _ = IFHandle.Analyze<Trailer_url_arrItem>(await MbpInterface.Share_urlAsync(Playlist.lid, "playlist"), out CodeMsgModel codeMsg);
                    if (codeMsg.code == 1)
                    {
                        // On success the server message is replaced with the clipboard notice
                        // before the tooltip is shown.
                        codeMsg.msg = "The sharing link has been copied into the clipboard";
                    }
                    DialogParameters param = new() { { "Msg", codeMsg } };
                    _dialog.ShowDialog(PrismManager.TooltipView, param);
                    // The clipboard is set only when the parsed data is a Trailer_url_arrItem, and
                    // any exception thrown while setting it is caught and dropped.
                    if (codeMsg.data is Trailer_url_arrItem i)
                    {
                        try
                        {

                            System.Windows.Clipboard.SetText(i.url);
                        }
                        catch
                        {

                        }
                    }
                }
            });

            //导出
            ExportCommand = new DelegateCommand<object>((p) =>
            {
                if (Playlist != null)
                {
                    // Hands the whole loaded playlist to the export dialog with source "playlist".
                    // The callback does nothing.
                    _dialog.ShowDialog(PrismManager.LibraryExportView, new DialogParameters { { "source", "playlist"},{ "playlist", Playlist} },_=> { });
                }
            });

            ///打开评论
            CommentCommand = new DelegateCommand<object>((p) =>
            {
                // Passes the current Playlist as "value" to the comment list page.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.CommentLstView }, { "value", Playlist } }));
            });

            ///编辑
            EditCommand = new DelegateCommand<object>((p) =>
            {
                // "List" publishes GoBack first and then opens the list page with the playlist as
                // "value". Both messages go to the same view model in that order.
                if (p.Equals("List"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, "GoBack" } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.MovielistsView }, { "value", Playlist } }));
                }
                else if (p.Equals("Watch"))
                {
                    // Queuing every title needs explicit confirmation in the ask dialog. Nothing
                    // is sent unless it returns Yes.
                    _dialog.ShowDialog(PrismManager.AskAboutView, new DialogParameters { { "value", "add all movies and tv shows of this movielist to waiting to watch" } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // The call is made only after confirmation and sends the playlist id
                            // with 1 as the second argument.
                            MbpInterface.User_watch_plan_add_from_playlistAsync(Playlist.lid, 1);
                        }
                    });
                }
            });
            ///弹出电影收藏菜单
            UserPlaylistCommand = new DelegateCommand<object>((p) =>
            {
                // Unlike EditCommand's "List" branch, this passes "Other" as "value" and puts the
                // playlist under a separate "playlist" key.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.MovielistsView }, { "value", "Other" }, { "playlist", Playlist } }));
            });
        }
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<object> NavigateToDetailCommand { get; set; }
        public DelegateCommand<object> MovieTvMoreCommand { get; set; }
        public DelegateCommand<object> MovieTvOrderCommand { get; set; }
        public DelegateCommand<object> RandomPlayCommand { get; set; }
        public DelegateCommand<object> PlaylistRankCommand { get; set; }
        public DelegateCommand<object> FavoriteCommand { get; set; }
        public DelegateCommand<object> ShareLinkCommand { get; set; }
        public DelegateCommand<object> ExportCommand { get; set; }
        public DelegateCommand<object> CommentCommand { get; set; }
        public DelegateCommand<object> EditCommand { get; set; }
        public DelegateCommand<object> UserPlaylistCommand { get; set; }
        /// <summary>
        /// The view is removed from its region when it is deactivated.
        /// </summary>
        public bool KeepAlive => false;
        /// <summary>
        /// 可以用来判断当前视图是否接受导航请求
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns>返回False的时候会阻止导航</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Prism then creates a new view and view model on each navigation instead of reusing
            // this one.
            return false;
        }
        /// <summary>
        /// 当视图被销毁的时候调用
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        /// <summary>
        /// 在IsNavigationTarget执行之后
        /// </summary>
        /// <param name="navigationContext"></param>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Stays empty when "value" is none of the three accepted types. What happens next then
            // depends on how Analyze treats empty text.
            string jsonText = string.Empty;
            // Each accepted parameter type carries a lid. The first request advances IndexPage
            // just as load-more does.
            if (navigationContext.Parameters.GetValue<object>("value") is PlaylistDetailModel playlist)
            {
                jsonText = await MbpInterface.Playlists_getAsync(playlist.lid, ++Loading.IndexPage);
            }
            else if (navigationContext.Parameters.GetValue<object>("value") is FTDetailModel ft)
            {
                jsonText = await MbpInterface.Playlists_getAsync(ft.lid, ++Loading.IndexPage);
            }
            else if (navigationContext.Parameters.GetValue<object>("value") is MovielistItem movielist)
            {
                jsonText = await MbpInterface.Playlists_getAsync(movielist.lid, ++Loading.IndexPage);
            }
            var result = IFHandle.Analyze<PlaylistDetailModel>(jsonText, out CodeMsgModel codeMsg);
            if (result != null)
            {
                Playlist = result;
                // The comment count is fetched after Playlist is set and written in a continuation
                // that is not awaited, so the page can show before the count arrives.
                MbpInterface.Comment_countAsync(result).ContinueWith(x =>
                {
                    var countResult = IFHandle.Analyze<MovielistItem>(x.Result, out _);
                    if (countResult != null && countResult.count > 0)
                    {
                        // Only a positive count is kept. A failed parse or a count of zero or less
                        // sets comment_count to 0.
                        Playlist.comment_count = countResult.count;
                    }
                    else
                    {
                        Playlist.comment_count = 0;
                    }
                });
            }
            else
            {
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } });
                // After showing the error, the page is left by publishing GoBack to the main
                // window view model.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, "GoBack" } }));
            }
        }
    }
}
