/*
 * Shows every item of one featured category on a "more" page, loading it page by page. On arrival
 * it takes a FeaturedLstModel from the navigation parameters, fills the list with placeholder
 * items, and then swaps in the first page of 50 items fetched by the category's type. The scroll
 * command appends later pages, and the shared Loading state stops requests from overlapping or
 * running after the last page. The detail command tells a click from a drag by comparing the mouse
 * position on press with the position on release.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.Featured.ViewModels
{
    internal class FeaturedCatMoreViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region 字段
        readonly IRegionManager _regionManager;
        readonly IEventAggregator _eventAggregator;
        LoadingMoreModel _loading;
        FeaturedLstModel _featuredLst;
        ObservableCollection<MTDetailModel> _lstMTDetails;
        #endregion

        #region 属性
        /// <summary>
        /// 加载
        /// </summary>
        public LoadingMoreModel Loading
        {
            // Created lazily, so the commands can read Loading flags before any value is assigned.
            get => _loading ??= new LoadingMoreModel();
            set => SetProperty(ref _loading, value);
        }
        /// <summary>
        /// 对应的列表
        /// </summary>
        public FeaturedLstModel FeaturedLst
        {
            get => _featuredLst;
            set => SetProperty(ref _featuredLst, value);
        }
        /// <summary>
        /// 列表
        /// </summary>
        public ObservableCollection<MTDetailModel> LstMTDetails
        {
            get => _lstMTDetails;
            set => SetProperty(ref _lstMTDetails, value);
        }
        #endregion

        #region Ctor
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="regionManager"></param>
        /// <param name="eventAggregator"></param>
        public FeaturedCatMoreViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            /*
             * Mouse.GetPosition(window);
             * window:以窗体起始默认为(0,0)，出点必须是对象
             * 
             * Mouse.GetPosition(null);
             * 以屏幕起始默认为(0,0)的坐标
             */
            Point Start = default;
            ReturnCommand = new DelegateCommand<object>(p =>
            {
                // Returns to the previous view in the featured region's navigation journal.
                _regionManager.Regions[PrismManager.FeaturedViewRegionName].NavigationService.Journal.GoBack();
            });
            // Start is captured by this lambda, so it carries the press position over to the later
            // release call.
            NavigateDetailCommand = new DelegateCommand<object>(p =>
            {
                // A null parameter marks the press, and the position is taken in screen
                // coordinates.
                if (p is null)
                {
                    Start = Mouse.GetPosition(null);
                }
                else//如果执行了鼠标移动事件
                {
                    Point End = Mouse.GetPosition(null);
                    Vector vector = End - Start;
                    // This counts as a click only if the pointer moved less than the system drag
                    // threshold on both axes. For example, with a threshold of 4, a move of (3, 2)
                    // opens the detail view, while a move of (10, 0) does nothing.
                    if (Math.Abs(vector.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(vector.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (p is MTDetailModel detailModel)
                        {
                            // A box_type of 1 opens the movie detail view, and any other value
                            // opens the TV detail view.
                            string viewName = detailModel.box_type == 1 ? PrismManager.MovieDetailView : PrismManager.TVDetailView;
                            // The main window's view model gets the target region and view name,
                            // with the item under "value".
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, viewName }, { "value", detailModel } }));
                        }
                    }
                }
            });
            LstScrollChangedCommand = new DelegateCommand<object>(async p =>
            {
                // No request is made after the last page, while a page or the first load is still
                // running, or when the list is not scrolled to the bottom.
                if (Loading.IsLastPage || Loading.IsLoadingMore || Loading.IsLoading || !UIHelper.IsScrollToBottomOrHasSpace(p)) return;
                Loading.IsLoadingMore = true;
                // IndexPage is pre-incremented so the request asks for the next page, and a null
                // type is sent as an empty string.
                var LstMT = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(await MbpInterface.Home_list_type_v5Async(FeaturedLst.type ?? "", ++Loading.IndexPage, 50), out _, "");
                // A null result means the load failed, so the page index is rolled back and the
                // next scroll retries that page. An empty list marks the end of the data.
                if (LstMT is not null)
                {
                    if (LstMT.Count > 0)
                        LstMTDetails.AddRange(LstMT);
                    else
                        Loading.IsLastPage = true;
                }
                else
                    Loading.IndexPage -= 1;//加载异常
                // Cleared after success, failure or end of data, so later scrolls can load again.
                Loading.IsLoadingMore = false;
            });
        }
        #endregion

        #region 绑定命令
        public DelegateCommand<object> ReturnCommand { get; set; }
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        #endregion

        #region 接口
        /// <summary>
        /// 不会被缓存试图
        /// </summary>
        public bool KeepAlive => false;
        /// <summary>
        /// 当前对象是否是导航对象
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        /// <summary>
        /// 导航离开的时候
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        /// <summary>
        /// 导航到达的时候
        /// </summary>
        /// <param name="navigationContext"></param>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Nothing loads unless the "value" parameter is a FeaturedLstModel.
            if (navigationContext.Parameters.GetValue<object>("value") is FeaturedLstModel featuredLstModel)
            {
                Loading.IsLoading = true;
                // Shows 24 copies of one shared skeleton instance until the real data arrives.
                LstMTDetails = new(Enumerable.Repeat(new MTDetailModel() { IsSkeletonScreen = true }, 12 * 2));
                FeaturedLst = featuredLstModel;
                var LstMT = IFHandle.Analyze<ObservableCollection<MTDetailModel>>(await MbpInterface.Home_list_type_v5Async(FeaturedLst.type ?? "", ++Loading.IndexPage, 50), out _, "");
                if (LstMT is not null)
                {
                    // The fetched list replaces the placeholders. If the result is null, IsLoading
                    // stays true, the skeletons remain, and scroll loading stays blocked.
                    LstMTDetails = LstMT;
                    Loading.IsLoading = false;
                }
            }
        }
        #endregion
    }
}
