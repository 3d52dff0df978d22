/*
 * Backs a dialog that lists the actors of a movie or TV item in pages of 50. OnDialogOpened takes
 * the item from "value", raises the main window's glass cover through the event aggregator and
 * loads the first page through the loading dialog. LstScrollChangedCommand appends further pages
 * when the list reaches the bottom, and both paths share the paging state in Loading.
 * NavigateDetailCommand tells a click from a drag; on a click it closes this dialog and asks the
 * main window to show the actor's detail view, and OnDialogClosed lowers the cover again.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class ActorViewModel : BindableBase, IDialogAware
    {
        public ActorViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            this._dialog = dialog;
            this._eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand<object>(p =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            // Start is captured by the lambda below, so it survives between calls. The command
            // must be invoked once with null (the press) before it is invoked with the item (the
            // release).
            Point Start = default;
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null parameter marks the press: only the pointer position is recorded, and no
                // navigation happens.
                if (p == null)
                {
                    Start = Mouse.GetPosition(null);
                    return;
                }
                Point currentPosition = Mouse.GetPosition(null);
                Vector diff = currentPosition - Start;

                // The release counts as a click only if the pointer moved less than the system
                // drag threshold on both axes. With a 4-pixel threshold, for example, a 3-pixel
                // move opens the detail, while a 5-pixel move on either axis does nothing.
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    if (p is ActorModel model)
                    {
                        // The dialog closes before the message is published; the message names the
                        // target region and the detail view, and carries the actor model.
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                        {
                            {PrismManager.MainViewRegionName, PrismManager.ActorDetailView},
                            {"value",model }
                        }));
                    }
                }
            });

            LstScrollChangedCommand = new DelegateCommand<object>(p =>
            {
                // These nested checks block a new request while on the last page, while another
                // page is loading, or while IsLoading is set.
                if (!Loading.IsLastPage)//已经是最后一部了
                {
                    if (!Loading.IsLoadingMore)//加载中
                    {
                        if (!Loading.IsLoading)//加载页
                        {
                            //是否滑动到底部了
                            if (UIHelper.IsScrollToBottomOrHasSpace(p))
                            {
                                Loading.IsLoadingMore = true;//开始加载中
                                #region ViewNameMap
                                // The page index is incremented before the request task is built,
                                // so each scroll-triggered load asks for the next page.
                                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                                {
                                    { "task", MbpInterface.MovieTV_actorAsync(MTDetail.box_type,MTDetail.id, ++Loading.IndexPage, 50) }
                                }, args =>
                                {
                                    if (args.Result == ButtonResult.Yes)//正常请求
                                    {
                                        var actors = IFHandle.Analyze<ObservableCollection<ActorModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                                        // An empty or unparseable page is taken as the end of the
                                        // list, and IsLastPage then blocks any later loads.
                                        if (actors != null && actors.Count > 0)
                                        {
                                            Actors.AddRange(actors);
                                        }
                                        else
                                        {
                                            Loading.IsLastPage = true;
                                        }
                                    }
                                });
                                #endregion
                                // Prism's ShowDialog is modal, so this runs only after the loading
                                // dialog has closed and its callback has appended the page.
                                Loading.IsLoadingMore = false;
                            }
                        }
                    }
                }
            });
        }
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        private LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created lazily on first read, so each view model instance starts with fresh paging
            // state.
            get { return _loading ?? (_loading = new LoadingMoreModel()); }
            set { SetProperty(ref _loading, value); }
        }
        private MTDetailModel _mTDetail;
        public MTDetailModel MTDetail
        {
            get { return _mTDetail; }
            set { SetProperty(ref _mTDetail, value); }
        }
        private ObservableCollection<ActorModel> _actors;
        public ObservableCollection<ActorModel> Actors
        {
            get { return _actors; }
            set { SetProperty(ref _actors, value); }
        }

        /// <summary>
        /// 关闭对话框
        /// </summary>
        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        /// <summary>
        /// 滚动
        /// </summary>
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() { return true; }
        /// <summary>
        /// Lowers the glass cover that OnDialogOpened raised.
        /// </summary>
        public void OnDialogClosed() => _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
        {
            {"HasGlassCover",false}
        }));
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Unless "value" holds an MTDetailModel, nothing is loaded, no cover is raised and
            // Actors stays null.
            if (parameters.GetValue<object>("value") is MTDetailModel detailModel)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>()
                {
                    {"HasGlassCover",true}
                }));
                MTDetail = detailModel;
                #region ViewNameMap
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                {
                    { "task", MbpInterface.MovieTV_actorAsync(MTDetail.box_type,MTDetail.id, ++Loading.IndexPage, 50) }
                }, args =>
                {
                    if (args.Result == ButtonResult.Yes)//正常请求
                    {
                        var actors = IFHandle.Analyze<ObservableCollection<ActorModel>>(args.Parameters.GetValue<string>("request"), out CodeMsgModel msg);
                        // Unlike the scroll path, the first page replaces Actors rather than
                        // appending to it, and an empty list is accepted. A null result shows the
                        // server message and closes the dialog.
                        if (actors != null)
                        {
                            Actors = actors;
                        }
                        else
                        {
                            var dialogParameters = new DialogParameters
                                    {
                                        { "Msg", msg },
                                    };
                            _dialog.ShowDialog(PrismManager.TooltipView, dialogParameters, null);
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        }
                    }
                    else
                    {
                        // A load that does not finish with Yes also closes the actor dialog.
                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    }
                });
                #endregion
            }
        }


    }
}
