using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    ///<summary>
    ///VideoEpisodeLstView.xaml 的交互逻辑
    ///</summary>
    public partial class VideoEpisodeLstView : UserControl
    {
        public VideoEpisodeLstView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 剧集气泡向上弹出,高度限制在按钮上方的屏幕空间内。
        /// </summary>
        public void ApplyScreenHeightLimit(ToggleButton anchor)
        {
            // PointToScreen needs the button to be shown in a window.
            PresentationSource source = PresentationSource.FromVisual(anchor);
            if (source?.CompositionTarget == null)
            {
                return;
            }

            // Screen pixels are turned into device-independent units before they are compared.
            Point top = source.CompositionTarget.TransformFromDevice.Transform(anchor.PointToScreen(new Point(0, 0)));
            MaxHeight = Math.Max(0, top.Y - SystemParameters.VirtualScreenTop);
        }
    }
}
