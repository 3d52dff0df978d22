/*
 * Backs a page listing watched titles. Navigating to it first shows 24 skeleton placeholders, then
 * replaces them with the first page of 20 items from User_watched_listAsync, and scroll events
 * append further pages until a short page marks the end. The shared Loading object carries the
 * page index and busy flags that gate both load paths. Like, dislike, watch-plan and delete
 * commands call the service and update or remove the bound item in place, showing TooltipView with
 * the returned code on failure. Detail navigation is published as a MessageSentEvent for the main
 * window view model instead of navigating directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels;

class MyLibraryWatchedViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;
    private LoadingMoreModel _loading;
    private ObservableCollection<MTDetailWatchedModel>? _lstMovies;

    public LoadingMoreModel Loading
    {
        // Created on first read, so the commands and OnNavigatedTo can use Loading without a null
        // check.
        get => _loading ??= new();
        set => SetProperty(ref _loading, value);
    }

    public ObservableCollection<MTDetailWatchedModel>? LstMovies
    {
        get => _lstMovies;
        set => SetProperty(ref _lstMovies, value);
    }

    public MyLibraryWatchedViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // Only messages whose Key matches this view model's key reach the handler; the false
        // argument makes the subscription hold the handler by weak reference.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
            ThreadOption.PublisherThread,
            false,
            message => message.Key.Equals(PrismManager.MyLibraryWatchedViewModel));

        // Bound to be invoked twice per click: with a null parameter on press, to record Start,
        // and with the item on release. The release counts as a click only if the pointer moved
        // less than the system minimum drag distance on both axes; a larger movement is treated as
        // a drag and ignored.
        NavigateDetailCommand = new(p =>
        {
            if (p == null)
            {
                Start = Mouse.GetPosition(null);
            }
            else
            {
                var end = Mouse.GetPosition(null);
                var diff = end - Start;
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    if (p is MTDetailWatchedModel mTDetail)
                    {
                        // box_type 1 selects MovieDetailView and any other value TVDetailView; the
                        // item itself travels under "value" for the detail view.
                        _eventAggregator.GetEvent<MessageSentEvent>()
                            .Publish(new(PrismManager.MainWindowViewModel, new()
                            {
                                { PrismManager.MainViewRegionName ,mTDetail.box_type == 1 ? 
                                    PrismManager.MovieDetailView : PrismManager.TVDetailView },
                                {"value",mTDetail}
                            }));
                    }
                }
            } 
        });
        LstScrollChangedCommand = new(async p =>
        {
            // Skips the fetch when the end is reached, when either load is already running, or
            // when the list is not scrolled to the bottom and has no spare space.
            if (!Loading.IsLastPage && !Loading.IsLoadingMore && !Loading.IsLoading &&
                UIHelper.IsScrollToBottomOrHasSpace(p))
            {
                Loading.IsLoadingMore = true;
                // The page index is incremented before the request so the fetch asks for the next
                // page.
                var list = IFHandle.Analyze<List<MTDetailWatchedModel>>(await MbpInterface.User_watched_listAsync(++Loading.IndexPage, 20), out _, "list");
                if (list != null)
                {
                    // Assumes OnNavigatedTo has already set LstMovies.
                    LstMovies!.AddRange(list);
                    // A page with fewer than 20 items, the requested page size, is taken as the
                    // final page.
                    if (list.Count < 20)
                    {
                        Loading.IsLastPage = true;
                    }
                }
                else
                {
                    // Rolls the index back after a failed request so the next scroll asks for the
                    // same page again.
                    Loading.IndexPage--;
                }
                // Cleared on both paths so a later scroll can fetch again.
                Loading.IsLoadingMore = false;
            }
        });
        // Toggles a like: like_status 1 means liked, so pressing again sends 0 and otherwise sends
        // 1. An item with episode_info rates that episode, using box type 3 with its season and
        // episode; without it, the title is rated with its own box_type and 0, 0. Local state
        // changes only after the service returns a result, and the counts are taken from that
        // result.
        EpisodeLikeCommand = new(async p =>
        {
            if (p is MTDetailWatchedModel detail)
            {
                var item = detail.episode_info;
                int like_status;
                if (item != null)
                {
                    like_status = item.like_status == 1 ? 0 : 1;
                    var result = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(3, detail.id, like_status, item.season, item.episode), out var code, "");
                    if (result != null)
                    {
                        item.like_status = like_status;
                        item.like_total = result.like_total;
                        item.dislike_total = result.dislike_total;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView,
                                                 new DialogParameters { { "Msg", code } }, null);
                    }
                }
                else
                {
                    like_status = detail.like_status == 1 ? 0 : 1;
                    var result = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(detail.box_type, detail.id, like_status, 0, 0), out var code, "");
                    if (result != null)
                    {
                        detail.like_status = like_status;
                        detail.like_total = result.like_total;
                        detail.dislike_total = result.dislike_total;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView,
                                                 new DialogParameters { { "Msg", code } }, null);
                    }
                }
            }
        });

        // Mirrors EpisodeLikeCommand with status 2 for dislike. For example, a current status of 1
        // sends 2, and a current status of 2 sends 0.
        EpisodeDisLikeCommand = new(async p =>
        {
            if (p is MTDetailWatchedModel detail)
            {
                var item = detail.episode_info;
                int like_status;
                if (item != null)
                {
                    like_status = item.like_status == 2 ? 0 : 2;
                    var result = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(3, detail.id, like_status, item.season, item.episode), out var code, "");
                    if (result != null)
                    {
                        item.like_status = like_status;
                        item.like_total = result.like_total;
                        item.dislike_total = result.dislike_total;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView,
                                                 new DialogParameters { { "Msg", code } }, null);
                    }
                }
                else
                {
                    like_status = detail.like_status == 2 ? 0 : 2;
                    var result = IFHandle.Analyze<MTDetailModel>(await MbpInterface.Movie_likeAsync(detail.box_type, detail.id, like_status, 0, 0), out var code, "");
                    if (result != null)
                    {
                        detail.like_status = like_status;
                        detail.like_total = result.like_total;
                        detail.dislike_total = result.dislike_total;
                    }
                    else
                    {
                        _dialog.ShowDialog(PrismManager.TooltipView,
                                                 new DialogParameters { { "Msg", code } }, null);
                    }
                }
            }
        });
        // The mark request's task is handed to LoadingView. On a Yes result, the callback parses
        // the response string stored under "request".
        AddWaitingTvCommand = new(p =>
        {
            if (p is MTDetailWatchedModel mTDetailWatched)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                    { "task", MbpInterface.User_watch_plan_markAsync(mTDetailWatched.box_type,mTDetailWatched.id,0) }
                }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        CodeMsgModel code;
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out code);
                        // Code 1 means success; the item is removed locally without reloading the
                        // list.
                        if (code.code == 1)
                        {
                            LstMovies?.Remove(mTDetailWatched);
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView,
                                                     new DialogParameters { { "Msg", code } }, null);
                        }
                    }
                });
            }
        });
        // Deletion is keyed by watched_id, not by the title id used by the other commands.
        DeleteWatchedCommand = new(p =>
        {
            if (p is MTDetailWatchedModel mTDetailWatched)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                    { "task", MbpInterface.User_watched_deleteAsync(mTDetailWatched.watched_id) }
                }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        CodeMsgModel code;
                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out code);
                        if (code.code == 1)
                        {
                            LstMovies?.Remove(mTDetailWatched);
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView,
                                                     new DialogParameters { { "Msg", code } }, null);
                        }
                    }
                });
            }
        });
    }

    public DelegateCommand<object> NavigateDetailCommand { get; set; }
    public DelegateCommand<object> LstScrollChangedCommand { get; set; }
    public DelegateCommand<object> EpisodeLikeCommand { get; set; }
    public DelegateCommand<object> EpisodeDisLikeCommand { get; set; }
    public DelegateCommand<object> AddWaitingTvCommand { get; set; }
    public DelegateCommand<object> DeleteWatchedCommand { get; set; }

    /// <summary>
    /// Lets Prism remove this view from the region when it is deactivated.
    /// </summary>
    public bool KeepAlive => false;

    private void OnMessageReceived(KeyDictionary message)
    {

    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        // Returning false makes Prism create a fresh view and view model on each navigation here.
        return false;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// Guarded by IsLoading so overlapping navigations do not start a second initial load.
    /// Enumerable.Repeat fills the list with 24 references to one placeholder object. If the
    /// response is null, the placeholders stay and IsLoading remains true, which also blocks scroll
    /// loading.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (!Loading.IsLoading)
        {
            Loading.IsLoading = true;
            LstMovies = new(Enumerable.Repeat(new MTDetailWatchedModel() { IsSkeletonScreen = true }, 24));
            var args = IFHandle.Analyze<List<MTDetailWatchedModel>>(await MbpInterface.User_watched_listAsync(++Loading.IndexPage, 20), out _, "list");
            if (args != null)
            {
                LstMovies = new(args);
                Loading.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Pointer position recorded on press by NavigateDetailCommand and compared on release.
    /// </summary>
    Point Start;
}
