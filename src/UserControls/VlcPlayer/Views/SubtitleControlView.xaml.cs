/*
 * Code-behind for this subtitle panel. It only loads its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleControlView : UserControl
    {
        public SubtitleControlView()
        {
            InitializeComponent();
        }
    }
}
