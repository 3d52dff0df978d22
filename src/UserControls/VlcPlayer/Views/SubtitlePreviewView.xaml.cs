/*
 * Code-behind for the subtitle preview. It only loads its XAML markup here.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitlePreviewView : UserControl
    {
        public SubtitlePreviewView()
        {
            InitializeComponent();
        }
    }
}
