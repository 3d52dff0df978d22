/*
 * Hosts the library page's tab switching and relays the filter and export requests to whichever
 * child page is current in the library region. Choosing a tab navigates that region to one of four
 * views. Relayed messages are keyed by the current journal entry's URI plus "Model", so a child
 * only receives them if its subscription key follows that pattern. Incoming messages either
 * forward filter results the same way, set FilterEdited, or set IsRecommended as reported by the
 * recommended page. On first arrival with an empty region, the waiting view opens as the default
 * child.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels
{
    class MyLibraryViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Nullable because it is cast straight from a message value, which may be null.
        /// </summary>
        private bool? _filterEdited;
        private bool _isRecommended;
        private bool _isFavorites;

        public bool? FilterEdited
        {
            get => _filterEdited;
            set => SetProperty(ref _filterEdited, value);
        }
        public bool IsRecommended
        {
            get => _isRecommended;
            set => SetProperty(ref _isRecommended, value);
        }

        public bool IsFavorites
        {
            get => _isFavorites;
            set => SetProperty(ref _isFavorites, value);
        }

        public MyLibraryViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Only messages keyed to this view model are delivered, on the publisher's thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, 
                msg => msg.Key.Equals(PrismManager.MyLibraryViewModel));

            PageSwitchCommand = new DelegateCommand<object>(p =>
            {
                // Only the first added item is used, and it must be a string. An unrecognised
                // string still clears IsFavorites but navigates nowhere.
                if (p is SelectionChangedEventArgs selection && selection.AddedItems?.Count>0 && selection.AddedItems[0] is string type)
                {
                    IsFavorites = type == "FAVORITES";
                    switch (type)
                    {
                        case "WAITING":
                            _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryWaitingView);
                            break;
                        case "WATCHED":
                            _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryWatchedView);
                            break;
                        case "FAVORITES":
                            _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryFavoritesView);
                            break;
                        case "RECOMMENDED":
                            _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryRecommendedView);
                            break;
                    }
                }
            });

            FilterDialogCommand = new DelegateCommand<object>(p =>
            {
                // The key is built from the current child view: if the entry URI were
                // "MyLibraryRecommendedView", the key would be "MyLibraryRecommendedViewModel".
                // CurrentEntry must be set, so a child must already have been navigated to.
                var journal = _regionManager.Regions[PrismManager.MyLibraryViewRegionName].NavigationService.Journal;
                // The value is null because the recommended page only checks that the key is
                // present.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary($"{journal.CurrentEntry.Uri}Model", new Dictionary<string, object>()
                {
                    { "FilterDialog",null }
                }));
            });

            ExportCommand = new DelegateCommand<object>(p =>
            {
                // Routed exactly like the filter request, under the key "Export".
                var journal = _regionManager.Regions[PrismManager.MyLibraryViewRegionName].NavigationService.Journal;
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary($"{journal.CurrentEntry.Uri}Model", new Dictionary<string, object>()
                {
                    {"Export",null }
                }));
            });
        }

        public DelegateCommand<object> PageSwitchCommand { get; set; }

        public DelegateCommand<object> FilterDialogCommand { get; set; }

        public DelegateCommand<object> ExportCommand { get; set; }

        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? viewDatas = message.Value;
            if (viewDatas is not null)
            {
                // Checks run in order, so a message with both keys is treated as FilterCompleted.
                // Its dictionary is forwarded unchanged to the current child.
                if (viewDatas.ContainsKey("FilterCompleted"))
                {
                    var journal = _regionManager.Regions[PrismManager.MyLibraryViewRegionName].NavigationService.Journal;
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary($"{journal.CurrentEntry.Uri}Model", viewDatas));
                }
                else if (viewDatas.ContainsKey("FilterEdited"))
                {
                    // An explicit cast: a null value is allowed, but a non-bool value throws
                    // InvalidCastException.
                    FilterEdited = (bool?)viewDatas["FilterEdited"];
                }
                else
                {
                    // GetValueOrDefault yields null for a missing key, so the pattern fails and
                    // IsRecommended keeps its value.
                    if (viewDatas.GetValueOrDefault("IsRecommended") is bool value)
                        IsRecommended = value;
                }
            }
        }

        #region INavigationAware

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only acts when the region holds no views, so returning to the library keeps
            // whichever child was already shown. It publishes LstCatalogue as 0 before opening the
            // waiting view.
            if (_regionManager.Regions[PrismManager.MyLibraryViewRegionName].Views.Count() == 0)
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MyLibraryView,new Dictionary<string, object>()
                {
                    { "LstCatalogue", 0 }
                }));
                _regionManager.RequestNavigate(PrismManager.MyLibraryViewRegionName, PrismManager.MyLibraryWaitingView);
            }
        }

        #endregion
    }
}
