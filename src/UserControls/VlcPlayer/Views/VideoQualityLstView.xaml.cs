using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class VideoQualityLstView : UserControl
    {
        /// <summary>
        /// Markup is only an empty grid; nothing else is set up here.
        /// </summary>
        public VideoQualityLstView()
        {
            InitializeComponent();
        }
    }
}
