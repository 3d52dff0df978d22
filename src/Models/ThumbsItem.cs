using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一张缩略图。start, end, total and Choose are filled on the client after the strip is shown.
    /// </summary>
    public class ThumbsItem : BindableBase
    {
        private int _start;
        private int _end;
        private int _total;
        private bool _choose;
        private bool _isSelected;

        /// <summary>缩略图在视频中的秒数。</summary>
        public int seconds { get; set; }

        /// <summary>作为片头标记时的秒数。</summary>
        public int start { get => _start; set => SetProperty(ref _start, value); }

        /// <summary>作为片尾标记时距最后一张缩略图的秒数。</summary>
        public int end { get => _end; set => SetProperty(ref _end, value); }

        /// <summary>投票数。</summary>
        public int total { get => _total; set => SetProperty(ref _total, value); }

        /// <summary>是否为票数最多的一张。</summary>
        public bool Choose { get => _choose; set => SetProperty(ref _choose, value); }

        /// <summary>是否选中。</summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
