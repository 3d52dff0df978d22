/*
 * View model for a scrollable comment list tied to one detail object, which may be a movie-type
 * detail, a playlist or an actor. On navigation it stores that object in Detail, asks for the
 * comment count in the background and loads the first page through the LoadingView dialog.
 * Scrolling near the bottom loads further pages and appends them. The commands open dialogs to
 * view, write, like, delete, block or report comments, and several of them reload from page one
 * through CommentLoad. Paging lives in Loading: IndexPage is raised before each request and
 * lowered again on failure, and a page of fewer than 20 items marks the end.
 */
using Microsoft.Win32;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
    internal class CommentLstViewModel : BindableBase, INavigationAware,IRegionMemberLifetime
    {
        /// <summary>
        /// Every server call goes through this service: it is handed a "task" that was already
        /// started, and on a Yes result its callback reads the raw response from the "request"
        /// parameter.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Stays null until the background count request returns a count above zero, so a count of
        /// zero is never shown.
        /// </summary>
        private int? _count;
        public int? Count
        {
            get { return _count; }
            set { SetProperty(ref _count, value); }
        }
        /// <summary>
        /// Holds an MTDetailModel, a PlaylistDetailModel or an ActorModel, set in OnNavigatedTo. It
        /// is passed unchanged to every MbpInterface call and every dialog that needs the commented
        /// item.
        /// </summary>
        private object _detail;
        public object Detail
        {
            get { return _detail; }
            set { SetProperty(ref _detail, value); }
        }


        /// <summary>
        /// Starts false. It picks the sort key for every list request: "dateline_asc" when true,
        /// "update_time_desc" otherwise.
        /// </summary>
        private bool _isAsc;
        public bool IsAsc
        {
            get { return _isAsc; }
            set { SetProperty(ref _isAsc, value); }
        }

        /// <summary>
        /// The getter creates an instance on first read, so readers never see the null!
        /// placeholder. CommentLoad replaces the whole object to restart paging.
        /// </summary>
        private LoadingMoreModel _loading=null!;
        public LoadingMoreModel Loading
        {
            get { return _loading ??= new LoadingMoreModel();  }
            set { SetProperty(ref _loading, value); }
        }
        /// <summary>
        /// Null until a page has loaded. The scroll handler treats null as "no page yet" and
        /// assigns instead of appending.
        /// </summary>
        private CommentLstModel _commentLst=null!;
        public CommentLstModel CommentLst
        {
            get { return _commentLst; }
            set { SetProperty(ref _commentLst, value); }
        }

        /// <summary>
        /// Each command is built here as a lambda that captures this instance, so all of them share
        /// Detail, IsAsc, Loading and CommentLst.
        /// </summary>
        public CommentLstViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Opens the single-comment view for a CommentModel. An OK result reloads the whole
            // list, because the dialog may have changed it. Any other parameter type is ignored.
            CommentDetailCommand = new DelegateCommand<object?>(p =>
            {
                if (p is CommentModel model)
                {
                    _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters()
                    {
                        {"Detail",Detail},
                        {"Comment",model},
                    }, ((Action<IDialogResult>)(args =>
                    {
                        if (args.Result == ButtonResult.OK)
                        {
                           CommentLoad();
                        }
                    })));
                }
            });
            // Works out which comment a clicked image or text fragment belongs to by scanning the
            // loaded list. Only the first comment that contains it is used.
            CommentImageCommand=new DelegateCommand<object?>(p =>
            {
                if (p is ImglistItem item)
                {
                    foreach (CommentModel model in CommentLst.list) {
                        // For a comment without images, img_list?.Contains yields null and "==
                        // true" turns that into false, so such comments are skipped instead of
                        // throwing.
                        if (model.img_list?.Contains(item) == true)
                        {
                            // "value" is the clicked image's url and "Paths" holds the urls of all
                            // images in the same comment, so the browser can step through that
                            // comment's images.
                            _dialog.ShowDialog(PrismManager.ImageBrowserView, new DialogParameters()
                            {
                                {"value",item.url},
                                {"Paths",model.img_list.Cast<ImglistItem>().Select(img=>img.url).ToList()},
                            }, null);
                            return;
                        }
                    }
                }
                else if(p is CommentTxtItem txtItem)
                {
                    foreach (CommentModel model in CommentLst.list) {
                        if (model.comment?.Contains(txtItem) == true)
                        {
                            // A click on comment text is forwarded to the detail command, so text
                            // and the comment itself open the same dialog.
                            CommentDetailCommand.Execute(model);
                            return;
                        }
                    }
                }
            });
            // Fires only while more pages may exist and the helper reports the list at its bottom
            // or not filling the space.
            LstScrollChangedCommand=new DelegateCommand<object?>(p =>
            {
                if (!Loading.IsLastPage && UIHelper.IsScrollToBottomOrHasSpace(p))
                {
                    // Comment_listAsync is called while the dictionary is built, so the request
                    // starts before the dialog shows. The pre-increment asks for the next page: if
                    // IndexPage is 1 after the first load, this sends 2.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task",MbpInterface.Comment_listAsync(Detail,IsAsc?"dateline_asc":"update_time_desc",++Loading.IndexPage)},
                    }, ((Action<IDialogResult>)(args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            if (IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out var msg, "") is { } lst)
                            {
                                // The server pages by 20. A page of 20 leaves loading open and a
                                // page of 7 closes it. If the last page holds exactly 20, one more
                                // request runs and comes back short.
                                Loading.IsLastPage = lst.list.Count < 20;
                                // Appends to the existing list rather than replacing it, so
                                // comments already shown keep their place; if no page has been
                                // loaded yet, this page becomes the list.
                                if (CommentLst is null) CommentLst = lst;
                                else CommentLst.list.AddRange(lst.list);
                            }
                            else
                            {
                                // Rolls back the page number that was raised before the request,
                                // so the next scroll asks for the same page again.
                                --Loading.IndexPage;
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg",msg},
                                }, null);
                            }
                        }
                    })));
                }
            });
            CommentSortCommand= new DelegateCommand<object?>(p =>
            {
                // The order is toggled before reloading, so CommentLoad's request already uses the
                // new sort key.
                IsAsc=!IsAsc;
                CommentLoad();
            });
            // The parameter is checked in a fixed order: the string "Close" goes back through the
            // main window, the string "Type" writes a new comment, and a CommentModel writes
            // against that comment.
            TypeCommentCommand=new DelegateCommand<object?>(p =>
            {
                if (p.Equals("Close"))
                {
                    // Navigation back is not done here but published as a message the main window
                    // view model handles, with "GoBack" keyed by the main region name.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                    {
                        { PrismManager.MainViewRegionName, "GoBack" },
                    }));
                    return;
                }
                if (p.Equals("Type"))
                {
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters()
                    {
                        {"Detail",Detail},
                    }, ((Action<IDialogResult>)(args =>
                    {
                        if (args.Result == ButtonResult.OK)
                        {
                            CommentLoad();
                        }
                    })));
                    return;
                }
                if (p is CommentModel model)
                {
                    // Same writer dialog as "Type", with the target comment added under "Comment".
                    // OK reloads the list from page one.
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters()
                    {
                        {"Detail",Detail},
                        {"Comment",model},
                    }, ((Action<IDialogResult>)(args =>
                    {
                        if (args.Result == ButtonResult.OK)
                        {
                            CommentLoad();
                        }
                    })));
                }
            });
            // Sends the opposite of the current like state: status 0 sends 1 and any other value
            // sends 0.
            LikeCommentCommand = new DelegateCommand<object?>(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task",MbpInterface.Comment_supportAsync(Detail,comment.comment_id,comment.support_status==0?1:0)},
                    }, ((Action<IDialogResult>)((args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // The parsed result is thrown away. Only msg.code is checked, where 1
                            // means success.
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                            if (msg.code == 1)
                            {
                                // The change is mirrored locally without a reload. For example,
                                // status 0 with support 5 becomes status 1 with support 6.
                                if (comment.support_status == 0)
                                {
                                    comment.support_status = 1;
                                    comment.support++;
                                }
                                else
                                {
                                    comment.support_status = 0;
                                    comment.support--;
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg", msg},
                                }, null);
                            }
                        }
                    })));
                }
            });
            // Deletes on the server, then only sets is_delete on the local object. The comment
            // stays in CommentLst and is not reloaded.
            DeleteCommentCommand=new DelegateCommand<object?>(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task",MbpInterface.Comment_deleteAsync(Detail,comment.comment_id)},
                    }, ((Action<IDialogResult>)((args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                            if (msg.code == 1)
                            {
                                comment.is_delete = 1; 
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg", msg},
                                }, null);
                            }
                        }
                    })));
                }
            });
            // Acts on the comment's author (uid), not the comment: blocked == 1 sends "delete",
            // any other value sends "add".
            BlockCommentCommand = new DelegateCommand<object?>(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                    {
                        {"task",MbpInterface.User_comment_blockAsync(comment.uid,comment.blocked==1?"delete":"add")},
                    }, ((Action<IDialogResult>)((args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                            if (msg.code == 1)
                            {
                                // Unlike like and delete, success here reloads the full list
                                // instead of changing the single item.
                                CommentLoad();
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg", msg},
                                }, null);
                            }
                        }
                    })));
                }
            });
            ReportCommentCommand = new DelegateCommand<object?>(p =>
            {
                if (p is CommentModel comment)
                {
                    // The report runs in two dialogs: the first picks a reason, and only a Yes
                    // with a selected reason sends the report; the result message is shown
                    // whatever code it carries.
                    _dialog.ShowDialog(PrismManager.CommentReportView, ((Action<IDialogResult>)(args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // Nothing is sent unless the reason dialog returned a
                            // CommentReportTypeItemModel under "value".
                            if (args.Parameters.GetValue<CommentReportTypeItemModel>("value") is { } value)
                            {
                                // The request carries the reason's id and text along with Detail
                                // and the comment's id.
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                                {
                                    {"task",MbpInterface.Comment_reportAsync(Detail,value.id,value.reason,comment.comment_id)},
                                }, ((Action<IDialogResult>)((args) =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out var msg, "");
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                    {
                                        {"Msg", msg},
                                    }, null);
                                    }
                                })));
                            }
                        }
                    })));
                }
            });
        }
        public DelegateCommand<object?> CommentDetailCommand { get; set; }
        public DelegateCommand<object?> CommentImageCommand { get; set; }
        public DelegateCommand<object?> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object?> CommentSortCommand { get; set; }
        public DelegateCommand<object?> TypeCommentCommand { get; set; }
        public DelegateCommand<object?> LikeCommentCommand { get; set; }
        public DelegateCommand<object?> BlockCommentCommand { get; set; }
        public DelegateCommand<object?> ReportCommentCommand { get; set; }
        public DelegateCommand<object?> DeleteCommentCommand { get;set; }

        /// <summary>
        /// With KeepAlive false and IsNavigationTarget false, Prism removes this view when it is
        /// left and builds a new instance on each navigation. Every visit therefore starts with
        /// fresh paging, sort order and list.
        /// </summary>
        public bool KeepAlive => false;
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// "value" is tested against the three supported detail types. If it is none of them,
        /// Detail keeps its current value, null on a new instance, and the requests below still go
        /// out.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.GetValue<object>("value") is MTDetailModel model)
            {
                Detail = model;
            }else if (navigationContext.Parameters.GetValue<object>("value") is PlaylistDetailModel model1)
            {
                Detail = model1;
            }
            else if(navigationContext.Parameters.GetValue<object>("value") is ActorModel actorModel)
            {
                Detail = actorModel;
            }
            // Runs alongside the list load without waiting. A failed parse is discarded through
            // "out _", so a failed count request shows nothing.
            MbpInterface.Comment_countAsync(Detail).ContinueWith(x =>
            {
                if (IFHandle.Analyze<MovielistItem>(x.Result, out _, "") is { } model&&model.count>0)
                {
                    Count = model.count;
                }
            });
            // Same first-page load as CommentLoad, minus the offset message and the Loading reset,
            // since a new instance already has fresh paging.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task",MbpInterface.Comment_listAsync(Detail,IsAsc?"dateline_asc":"update_time_desc", ++Loading.IndexPage)},
            }, ((Action<IDialogResult>)((args) =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    if (IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out var msg, "") is { } lst)
                    {
                        Loading.IsLastPage = lst.list.Count < 20;
                        // Assigns instead of appending, since this is the first page for this
                        // instance.
                        CommentLst = lst;
                    }
                    else
                    {
                        --Loading.IndexPage;
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg",msg},
                                }, null);
                    }
                }
            })));
        }
        /// <summary>
        /// Reloads from the first page after a change. It publishes "LstCommentOffset" = 0 to
        /// subscribers keyed by CommentLstView, then replaces Loading so the page index and
        /// last-page flag start over.
        /// </summary>
        private void CommentLoad()
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CommentLstView, new()
            {
                { "LstCommentOffset", 0 },
            }));
            // Replacing Loading must come before the request below, because the pre-increment
            // reads the new object's IndexPage.
            Loading=new LoadingMoreModel();
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task",MbpInterface.Comment_listAsync(Detail,IsAsc?"dateline_asc":"update_time_desc", ++Loading.IndexPage)},
            }, (args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    if (IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out var msg, "") is { } lst)
                    {
                        Loading.IsLastPage = lst.list.Count < 20;
                        // Replaces the list instead of appending, which drops pages that were
                        // loaded by scrolling.
                        CommentLst = lst;
                    }
                    else
                    {
                        // On failure the page index is rolled back, but the old CommentLst stays
                        // in place. The list then shows the previous data while paging starts
                        // again from the new Loading.
                        --Loading.IndexPage;
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                                {
                                    {"Msg",msg},
                                }, null);
                    }
                }
            }));

        }
    }
}
