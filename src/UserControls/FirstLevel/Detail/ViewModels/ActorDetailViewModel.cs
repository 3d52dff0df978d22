/*
 * Shows an actor's details. On navigation it fetches the actor by id and stores the parsed result
 * in ActorDetail for binding. If the fetch fails, it shows a tooltip dialog and asks the main
 * window to go back. Its three commands never navigate directly: each publishes a MessageSentEvent
 * addressed to the main window view model, carrying the main region name paired with either
 * "GoBack" or a target view plus a "value" payload. The view is rebuilt on every visit, since it
 * is neither kept alive nor reused as a navigation target.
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
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels
{
    internal class ActorDetailViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private ActorDetailModel _actorDetail;
        public ActorDetailModel ActorDetail
        {
            get { return _actorDetail; }
            set { SetProperty(ref _actorDetail, value); }
        }

        public ActorDetailViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            // The NavigateDetailCommand lambda captures this local, so it persists between calls
            // and holds the pointer position from the last call made with a null parameter.
            Point Start = new Point();
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            ReturnCommand = new DelegateCommand<object>(p => { _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, "GoBack" } })); });
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null parameter marks the start of a gesture; a later call with an item
                // measures how far the pointer moved since then.
                if (p == null) { Start = Mouse.GetPosition(null); }
                else 
                {
                    // This counts as a click only when both axes stay under the system drag
                    // thresholds. With thresholds of 4, a move of (2,1) navigates, while (10,0) is
                    // treated as a drag and ignored.
                    Point End = Mouse.GetPosition(null); var delta = End - Start; if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (p is MTDetailModel detail)
                        {
                            // box_type 1 opens the movie detail view; every other value opens the
                            // TV detail view.
                            string name = detail.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView;
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, name }, { "value", detail } }));
                        }
                    }
                }
            });
            CommentCommand = new DelegateCommand<object>(p => { _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, PrismManager.CommentLstView }, { "value", ActorDetail.actor } })); });
        }
        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> CommentCommand { get; set; }
        public bool KeepAlive { get { return false; } }
        public bool IsNavigationTarget(NavigationContext navigationContext) { return false; }
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            var model = navigationContext.Parameters.GetValue<object>("value");
            // Only an ActorModel parameter triggers a load; any other value leaves ActorDetail
            // unset.
            if (model is ActorModel actor)
            {
                var result = await MbpInterface.ActorAsync(actor.actor_id);
                var res = IFHandle.Analyze<ActorDetailModel>(result, out CodeMsgModel msg);
                if (res != null) { ActorDetail = res; }
                else 
                {
                    DialogParameters value = new DialogParameters { { "Msg", msg } };
                    _dialog.ShowDialog(PrismManager.TooltipView, value, null);
                    // This is published after ShowDialog returns, and that call is modal, so the
                    // user dismisses the message before the page is left.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object> { { PrismManager.MainViewRegionName, "GoBack" } }));
                }
            }
        }
    }
}
