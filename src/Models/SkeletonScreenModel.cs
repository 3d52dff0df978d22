/*
 * Carries one bindable flag, set through Prism's SetProperty, that marks an item as a loading
 * placeholder.
 */
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 骨架屏：加载中的占位项
    /// </summary>
    public class SkeletonScreenModel : BindableBase
    {
        private bool _isSkeletonScreen;
        public bool IsSkeletonScreen
        {
            get { return _isSkeletonScreen; }
            set { SetProperty(ref _isSkeletonScreen, value); }
        }
    }
}
