/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class VideoQualityLstView : UserControl
    {
        public VideoQualityLstView()
        {
            InitializeComponent();
        }
    }
}
