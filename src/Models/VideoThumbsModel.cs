/*
 * Holds the thumbnail list as a bindable property. Assigning a new collection notifies, and
 * ObservableCollection reports its own adds and removes.
 */
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 视频缩略图列表（片头片尾标记用）。
    /// </summary>
    public class VideoThumbsModel : BindableBase
    {
        private ObservableCollection<ThumbsItem> _thumbs;

        /// <summary>缩略图。</summary>
        public ObservableCollection<ThumbsItem> thumbs { get => _thumbs; set => SetProperty(ref _thumbs, value); }
    }
}
