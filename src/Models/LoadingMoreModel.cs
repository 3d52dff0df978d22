/*
 * Holds the paging state of a list that loads page by page. Each setter stores through
 * SetProperty, which raises PropertyChanged only when the value really changes, so bound views
 * update only on real transitions. A new instance starts on page 0 with every flag false.
 */
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 分页加载状态：新实例为第 0 页，++IndexPage 后请求第 1 页
    /// </summary>
    public class LoadingMoreModel : BindableBase
    {
        private int _indexPage;
        /// <summary>
        /// 已请求的页码
        /// </summary>
        public int IndexPage
        {
            get { return _indexPage; }
            set { SetProperty(ref _indexPage, value); }
        }

        /// <summary>
        /// This class never sets the flag, so it stays false until the loader marks the last page.
        /// </summary>
        private bool _isLastPage;
        /// <summary>
        /// 已经是最后一页
        /// </summary>
        public bool IsLastPage
        {
            get { return _isLastPage; }
            set { SetProperty(ref _isLastPage, value); }
        }

        private bool _isLoading;
        /// <summary>
        /// 第一页加载中
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        /// <summary>
        /// This is a separate flag from IsLoading, so the first-page indicator and the next-page
        /// indicator can show on their own.
        /// </summary>
        private bool _isLoadingMore;
        /// <summary>
        /// 下一页加载中
        /// </summary>
        public bool IsLoadingMore
        {
            get { return _isLoadingMore; }
            set { SetProperty(ref _isLoadingMore, value); }
        }
    }
}
