/*
 * Drives a dialog that shows one comment thread as a single flat list bound to CommentLst: the
 * chain of parent comments above, a copy of the current comment, and its replies below. Opening
 * the dialog with a Comment and a Detail runs CommentDetailCommand, which pushes the comment onto
 * the Comments history and calls CommentLoad. CommentLoad fetches the first page of parents and
 * replies through the LoadingView dialog and rebuilds the list. Scroll events page in more parents
 * at the top and more replies at the bottom, with progress tracked in LoadingParent and
 * LoadingSon. Sorting, liking, deleting, blocking, reporting and replying each go through nested
 * dialogs, then either patch rows in place or reload the thread.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// Every list row gets CommentType 1 (parent, above), 2 (the current comment) or 3 (reply,
    /// below), plus an IsMark flag that alternates from row to row.
    /// </summary>
    internal class CommentViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Used for every nested dialog: loading spinners that await API tasks, the image browser,
        /// tooltips, the write dialog and the report dialog.
        /// </summary>
        private readonly IDialogService _dialog;
        /// <summary>
        /// Publishes MessageSentEvent to other views: the glass-cover toggle for the main window
        /// and the parent list for the comment view.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        public event Action<IDialogResult> RequestClose;
        #region 属性
        public string Title { get; set; } = string.Empty;
        private CommentModel _comment;
        public CommentModel Comment
        {
            // Lazily created, so reads never return null even before a comment has been loaded.
            get { return _comment ?? (_comment = new CommentModel()); }
            set { SetProperty(ref _comment, value); }
        }
        /// <summary>
        /// Navigation history of drilled-into comments. Drilling in appends, and "Return" removes
        /// the last entry and reloads the new last one.
        /// </summary>
        private ObservableCollection<CommentModel> _comments;
        public ObservableCollection<CommentModel> Comments
        {
            get { return _comments ?? (_comments = new ObservableCollection<CommentModel>()); }
            set { SetProperty(ref _comments, value); }
        }
        /// <summary>
        /// Opaque context object from the opener. It is passed unchanged to every list, support,
        /// delete and report call and to the write dialog.
        /// </summary>
        private object _detail;
        public object Detail
        {
            get { return _detail; }
            set { SetProperty(ref _detail, value); }
        }
        /// <summary>
        /// False by default, which selects the "update_time_desc" order. True selects
        /// "dateline_asc".
        /// </summary>
        private bool _isAsc;
        public bool IsAsc
        {
            get { return _isAsc; }
            set { SetProperty(ref _isAsc, value); }
        }
        /// <summary>
        /// Paging state for parent comments; IndexPage is pre-incremented before each request, so
        /// each request asks for the page after the last one asked for.
        /// </summary>
        private LoadingMoreModel _loadingParent;
        public LoadingMoreModel LoadingParent
        {
            get { return _loadingParent ?? (_loadingParent = new LoadingMoreModel()); }
            set { SetProperty(ref _loadingParent, value); }
        }
        /// <summary>
        /// Paging state for replies. It is replaced with a fresh instance whenever the thread
        /// reloads or the sort order flips.
        /// </summary>
        private LoadingMoreModel _loadingSon;
        public LoadingMoreModel LoadingSon
        {
            get { return _loadingSon ?? (_loadingSon = new LoadingMoreModel()); }
            set { SetProperty(ref _loadingSon, value); }
        }
        /// <summary>
        /// Null until the first CommentLoad succeeds. The image and scroll commands read
        /// CommentLst.list, so they need a completed load.
        /// </summary>
        private CommentLstModel _commentLst;
        public CommentLstModel CommentLst
        {
            get { return _commentLst; }
            set { SetProperty(ref _commentLst, value); }
        }
        #endregion
        #region 命令
        public CommentViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Drills into a comment. The current row (type 2) is ignored, so clicking it neither
            // duplicates the history entry nor reloads.
            CommentDetailCommand = new(p =>
            {
                if (p is CommentModel comment && comment.CommentType != 2)
                {
                    Comment = comment;
                    // Appended only after Comment is set, so the last history entry always equals
                    // Comment, which "Return" relies on.
                    Comments.Add(comment);
                    CommentLoad();
                }
            });
            // A clicked image opens the browser with all images of the row that owns it; clicked
            // text drills into the row that owns that text.
            CommentImageCommand = new(p =>
            {
                bool isTxt = false;
                if (p is ImglistItem img)
                {
                    // Searches top-level rows first; the image browser gets the clicked url as
                    // "value" and every url of that row as "Paths".
                    foreach (CommentModel i in CommentLst.list)
                    {
                        if (i.img_list?.Contains(img) ?? false)
                        {
                            _dialog.ShowDialog(PrismManager.ImageBrowserView, new DialogParameters { { "value", img.url }, { "Paths", i.img_list.Cast<ImglistItem>().Select(img => img.url).ToList() } });
                            break;
                        }
                    }
                    // Then searches the first-level replies nested inside each row's son_reply.
                    foreach (CommentModel i in CommentLst.list)
                    {
                        if (i.son_reply?.Count > 0)
                        {
                            foreach (CommentModel j in i.son_reply)
                            {
                                if (j.img_list?.Contains(img) ?? false)
                                {
                                    _dialog.ShowDialog(PrismManager.ImageBrowserView, new DialogParameters { { "value", img.url }, { "Paths", j.img_list.Cast<ImglistItem>().Select(img => img.url).ToList() } });
                                    break;
                                }
                            }
                        }
                    }
                    // Set whenever the parameter was an image, even when no row matched, so an
                    // image click never falls through to the text branch.
                    isTxt = true;
                }
                if (!isTxt)
                {
                    if (p is CommentTxtItem txt)
                    {
                        foreach (CommentModel i in CommentLst.list)
                        {
                            if (i.comment?.Contains(txt) ?? false)
                            {
                                // Drills into the owning row. If that row is the current comment
                                // (type 2), CommentDetailCommand ignores it.
                                CommentDetailCommand.Execute(i);
                                break;
                            }
                        }
                        foreach (CommentModel i in CommentLst.list)
                        {
                            if (i.son_reply?.Count > 0)
                            {
                                foreach (CommentModel j in i.son_reply)
                                {
                                    if (j.comment?.Contains(txt) ?? false)
                                    {
                                        CommentDetailCommand.Execute(j);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Local lock object captured only by the scroll handler below, serializing the
            // reply-loading section.
            object monitor = new();
            LstScrollChangedCommand = new(p =>
            {
                //父评论
                if (!LoadingParent.IsLastPage && UIHelper.IsScrollToTop(p))
                {
                    // The task starts when the parameters are built; LoadingView awaits it and
                    // returns the raw response under "request" with ButtonResult.Yes on success.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_list_by_idAsync(Detail, Comment.comment_id, 0, IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingParent.IndexPage, 10) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            CommentLstModel cmm = IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out _);
                            if (cmm != null && cmm.list.Count > 0)
                            {
                                // A page shorter than the page size of 10 is the final page; an
                                // empty or unparsable response also ends paging in the else
                                // branch.
                                if (cmm.list.Count < 10) { LoadingParent.IsLastPage = true; }
                                // Continues the alternation from the current top row, so the
                                // stripe pattern stays unbroken upward.
                                bool isMarkBool = CommentLst.list.First().IsMark;
                                foreach (CommentModel i in cmm.list)
                                {
                                    i.CommentType = 1;
                                    i.HasSon = true;
                                    i.HasParent = true;
                                    // Each new row is inserted at index 0, so fetched rows end up
                                    // above the old top in reverse order. For example, with the
                                    // old top row true and new rows D and E, the result is E true,
                                    // D false, old top true.
                                    i.IsMark = isMarkBool = !isMarkBool;
                                    CommentLst.list.Insert(0, i);
                                }
                                foreach (CommentModel i in CommentLst.list.Where(x => x.CommentType == 1))
                                {
                                    // Recomputed after insertion: only the row now at index 0 has
                                    // no parent above it.
                                    i.HasParent = CommentLst.list.IndexOf(i) != 0;
                                }
                            }
                            else
                            {
                                LoadingParent.IsLastPage = true;
                            }
                        }
                    });
                }

                //子评论
                if (!LoadingSon.IsLastPage && !LoadingSon.IsLoadingMore)
                {
                    // Reply paging reacts only to real scroll events whose source is a
                    // ScrollViewer that contains an ItemsPresenter.
                    if (p is ScrollChangedEventArgs args)
                    {
                        if (args.OriginalSource is ScrollViewer scrollViewer)
                        {
                            ItemsPresenter presenter = scrollViewer.FindChildren<ItemsPresenter>().FirstOrDefault();
                            if (presenter is not null)
                            {
                                // Fires when the offset passes content height minus viewport
                                // height while moving down. With a presenter height of 1000 and a
                                // viewport of 400, the offset must exceed 600 on a downward
                                // scroll.
                                if (presenter.ActualHeight - scrollViewer.ViewportHeight < scrollViewer.VerticalOffset && args.VerticalChange > 0)
                                {
                                    lock (monitor)
                                    {
                                        // Held for the whole ShowDialog call and cleared after it
                                        // returns; while it is set, the outer check skips this
                                        // branch.
                                        LoadingSon.IsLoadingMore = true;
                                        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_list_by_idAsync(Detail, Comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage, 10) } }, args =>
                                        {
                                            if (args.Result == ButtonResult.Yes)
                                            {
                                                CommentLstModel cmm = IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out _);
                                                if (cmm != null && cmm.list.Count > 0)
                                                {
                                                    if (cmm.list.Count < 10) { LoadingSon.IsLastPage = true; }
                                                    // Continues the alternation from the bottom of the
                                                    // list: the last row's first reply if it has
                                                    // replies, otherwise the last row itself, matching
                                                    // how replies are striped below.
                                                    bool isMarkBool = CommentLst.list.Last().son_reply?.Count > 0 ? CommentLst.list.Last().son_reply[0].IsMark : CommentLst.list.Last().IsMark;
                                                    foreach (CommentModel i in cmm.list)
                                                    {
                                                        i.CommentType = 3;
                                                        // Each reply row takes the next value, and its first
                                                        // nested reply takes the one after. For example, row
                                                        // X gets true, X's first reply gets false, and the
                                                        // next row Y gets true.
                                                        i.IsMark = isMarkBool = !isMarkBool;
                                                        if (i.son_reply?.Count > 0)
                                                        {
                                                            i.son_reply[0].IsMark = isMarkBool = !isMarkBool;
                                                        }
                                                    }
                                                    CommentLst.list.AddRange(cmm.list);
                                                }
                                                else
                                                {
                                                    LoadingSon.IsLastPage = true;
                                                }
                                            }
                                        });
                                        // Cleared only after the dialog call returns, together
                                        // with the lock, so overlapping scroll events cannot start
                                        // a second page load.
                                        LoadingSon.IsLoadingMore = false;
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Flips between "dateline_asc" and "update_time_desc" and refetches only the replies
            // from their first page. Parent rows and the current row stay as they are.
            CommentSortCommand = new(p =>
            {
                // Reset before the request so the pre-increment below asks for the first page
                // again and IsLastPage is cleared.
                LoadingSon = new();
                IsAsc = !IsAsc;
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_list_by_idAsync(Detail, Comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage, 10) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        CommentLstModel cmm = IFHandle.Analyze<CommentLstModel>(args.Parameters.GetValue<string>("request"), out _);
                        if (cmm != null && cmm.list.Count > 0)
                        {
                            // Republishes the current parent rows to the comment view under
                            // "CommentParent", the same message CommentLoad sends.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.CommentView, new Dictionary<string, object> { { "CommentParent", CommentLst.list.Where(x => x.CommentType == 1).ToList() } }));
                            // Copied with ToList before removal so the collection is not modified
                            // while it is being enumerated. Old replies are dropped only when the
                            // new page has rows; on an empty result they stay and paging ends.
                            foreach (CommentModel item in CommentLst.list.Where(x => x.CommentType == 3).ToList())
                            {
                                CommentLst.list.Remove(item);
                            }
                            if (cmm.list.Count < 10) { LoadingSon.IsLastPage = true; }
                            // Restarts the stripe from false because the replies are rebuilt from
                            // scratch below the current row.
                            bool isMarkBool = false;
                            foreach (CommentModel i in cmm.list)
                            {
                                i.CommentType = 3;
                                i.IsMark = isMarkBool = !isMarkBool;
                                if (i.son_reply?.Count > 0)
                                {
                                    i.son_reply[0].IsMark = isMarkBool = !isMarkBool;
                                }
                            }
                            CommentLst.list.AddRange(cmm.list);
                        }
                        else
                        {
                            LoadingSon.IsLastPage = true;
                        }
                    }
                });
            });
            // The parameter is either a string action ("Close", "Return", "Type") or a
            // CommentModel row to reply to.
            TypeCommentCommand = new(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
                else if (p.Equals("Return"))
                {
                    // Pops the current comment and reloads the previous one, which becomes
                    // Comment.
                    Comments.Remove(Comments.Last());
                    Comment = Comments.Last();
                    CommentLoad();
                }
                else if (p.Equals("Type"))
                {
                    // Replies to the current comment. OK reloads the thread. Any other result that
                    // carries a "value" string closes this dialog as well.
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters { { "Detail", Detail }, { "Comment", Comment } }, args =>
                    {
                        if (args.Result == ButtonResult.OK)
                        {
                            CommentLoad();
                        }
                        else if (args.Parameters.GetValue<string>("value") is not null)
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                        }
                    });
                }
                else if (p is CommentModel comment)
                {
                    // Replies to a specific row.
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters { { "Detail", Detail }, { "Comment", comment } }, args =>
                    {
                        if (args.Result == ButtonResult.OK)
                        {
                            // After replying to a specific row, the thread is reloaded around that
                            // row, which becomes the current comment.
                            if (comment.CommentType != 2)
                            {
                                Comment = comment;
                                Comments.Add(comment);
                            }
                            // Reloads around the row passed in even when it is the current row,
                            // whose copy carries the same comment_id as Comment.
                            CommentLoad(comment);
                        }
                        else if (args.Parameters.GetValue<string>("value") is not null)
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                        }
                    });
                }
            });
            // Toggles support: sends 1 when support_status is 0, otherwise 0.
            LikeCommentCommand = new(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_supportAsync(Detail, comment.comment_id, comment.support_status == 0 ? 1 : 0) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                            if (model.code == 1)
                            {
                                // The local count and status change only after the server returns
                                // code 1, so the row mirrors the confirmed state; any other code
                                // shows the message in a tooltip.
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
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                        }
                    });
                }
            });
            DeleteCommentCommand = new(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_deleteAsync(Detail, comment.comment_id) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                            if (model.code == 1)
                            {
                                // Marks the row deleted in place rather than reloading, so the
                                // list order and paging state are kept.
                                comment.is_delete = 1;
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                        }
                    });
                }
            });
            BlockCommentCommand = new(p =>
            {
                if (p is CommentModel comment)
                {
                    // Blocks or unblocks the comment's author by uid: "delete" when blocked is 1,
                    // otherwise "add".
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.User_comment_blockAsync(comment.uid, comment.blocked == 1 ? "delete" : "add") } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                            if (model.code == 1)
                            {
                                // Reloads around Comment rather than patching the row, so the rows
                                // come back from the server again after the block change.
                                CommentLoad();
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                            }
                        }
                    });
                }
            });
            ReportCommentCommand = new(p =>
            {
                if (p is CommentModel comment)
                {
                    // Two steps: the report dialog returns the chosen reason as "value", and only
                    // then is the report sent.
                    _dialog.ShowDialog(PrismManager.CommentReportView, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            if (args.Parameters.GetValue<CommentReportTypeItemModel>("value") is CommentReportTypeItemModel tag)
                            {
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Comment_reportAsync(Detail, tag.id, tag.reason, comment.comment_id) } }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)
                                    {
                                        IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model);
                                        // The tooltip shows the server's message whatever its
                                        // code, so the user sees both success and failure.
                                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", model } });
                                    }
                                });
                            }
                        }
                    });
                }
            });
        }
        public DelegateCommand<object> CommentDetailCommand { get; set; }
        public DelegateCommand<object> CommentImageCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> CommentSortCommand { get; set; }
        public DelegateCommand<object> TypeCommentCommand { get; set; }
        public DelegateCommand<object> LikeCommentCommand { get; set; }
        public DelegateCommand<object> BlockCommentCommand { get; set; }
        public DelegateCommand<object> ReportCommentCommand { get; set; }
        public DelegateCommand<object> DeleteCommentCommand { get; set; }
        /// <summary>
        /// Rebuilds the whole thread around a comment, defaulting to Comment. Both pages are
        /// requested together and the list is replaced only on success.
        /// </summary>
        private void CommentLoad(CommentModel comment = null)
        {
            comment ??= Comment;
            // Fresh paging state, so both requests below ask for the first page and neither
            // IsLastPage flag carries over from the previous thread.
            LoadingParent = new();
            LoadingSon = new();
            // With an array of tasks, LoadingView returns the results under "requests" in the same
            // order: index 0 holds the parents (mode 0) and index 1 the replies (mode 2).
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", new Task<string>[]{
                    MbpInterface.Comment_list_by_idAsync(Detail, comment.comment_id, 0, IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingParent.IndexPage, 10),
                    MbpInterface.Comment_list_by_idAsync(Detail, comment.comment_id, 2, IsAsc ? "dateline_asc" : "update_time_desc", ++LoadingSon.IndexPage, 10)
                    }}}, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    string[] strings = args.Parameters.GetValue<string[]>("requests");
                    var commentLst = new ObservableCollection<CommentModel>();
                    CommentLstModel cmm = IFHandle.Analyze<CommentLstModel>(strings[0], out _);
                    //父评论
                    if (cmm != null && cmm.list.Count > 0)
                    {
                        // Fewer than 10 parents means there is nothing further up; an empty or
                        // unparsable result also ends parent paging.
                        if (cmm.list.Count < 10) { LoadingParent.IsLastPage = true; }
                        // The stripe is assigned before the reversal. For example, with fetched A,
                        // B, C marked true, false, true, the displayed order is C, B, A.
                        bool isMarkBool = false;
                        foreach (CommentModel i in cmm.list)
                        {
                            i.IsMark = isMarkBool = !isMarkBool;
                        }

                        // Reversed so that the fetched order is flipped top to bottom on screen;
                        // later pages inserted at index 0 keep extending the same direction.
                        List<CommentModel> cmmParent = cmm.list.Reverse().ToList();
                        foreach (CommentModel i in cmmParent)
                        {
                            i.CommentType = 1;
                            i.HasSon = true;
                            // The top row has no parent line above it; every other parent row has
                            // one.
                            i.HasParent = cmmParent.IndexOf(i) != 0;
                        }
                        commentLst.AddRange(cmmParent);
                        // Sends the parent rows to the comment view under "CommentParent".
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.CommentView, new Dictionary<string, object> { { "CommentParent", cmmParent } }));
                    }
                    else
                    {
                        LoadingParent.IsLastPage = true;
                    }

                    //当前评论
                    CommentModel commentClone = JsonConvert.DeserializeObject<CommentModel>(JsonConvert.SerializeObject(comment));
                    // The current row is a JSON round-trip copy, so the CommentType 2 and flags
                    // set below land on the copy and not on the object held in Comment and in the
                    // Comments history.
                    if (commentClone is not null)
                    {
                        commentClone.CommentType = 2;
                        commentClone.HasSon = false;
                        // True when at least one parent row was added above the copy.
                        commentClone.HasParent = commentLst.Count > 0;
                        commentLst.Add(commentClone);
                    }

                    //子评论
                    if (IFHandle.Analyze<CommentLstModel>(strings[1], out _) is CommentLstModel cmmSon && cmmSon.list.Count > 0)
                    {
                        // Same paging rule as for parents: a short page, or an empty or unparsable
                        // result, ends reply paging.
                        if (cmmSon.list.Count < 10) { LoadingSon.IsLastPage = true; }
                        // Replies restart the stripe from false. A reply's first nested reply
                        // takes the next value, so the alternation continues across nested rows.
                        bool isMarkBool = false;
                        foreach (CommentModel i in cmmSon.list)
                        {
                            i.CommentType = 3;
                            i.IsMark = isMarkBool = !isMarkBool;
                            if (i.son_reply?.Count > 0)
                            {
                                i.son_reply[0].IsMark = isMarkBool = !isMarkBool;
                            }
                        }
                        commentLst.AddRange(cmmSon.list);
                    }
                    else
                    {
                        LoadingSon.IsLastPage = true;
                    }
                    // Assigned once at the end, so the view gets a single property change instead
                    // of one per row. The order is parents, then the current copy, then replies.
                    CommentLst = new CommentLstModel { list = commentLst };
                }
            });
        }
        /// <summary>
        /// Closing is never vetoed; every close request is honoured.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// Clears the main window's glass cover that was raised when the dialog opened.
        /// </summary>
        public void OnDialogClosed()
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "HasGlassCover", false } }));
        }
        /// <summary>
        /// Raises the glass cover on the main window, then loads the thread. Nothing loads unless
        /// both "Comment" and "Detail" are present.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { "HasGlassCover", true } }));
            // Comment is checked first, then Detail is stored before CommentDetailCommand runs,
            // because every request in CommentLoad reads Detail.
            if (parameters.GetValue<object>("Comment") is CommentModel comment)
            {
                if (parameters.GetValue<object>("Detail") is object detail)
                {
                    Detail = detail;
                    CommentDetailCommand.Execute(comment);
                }
            }
        }
        #endregion
    }
}
