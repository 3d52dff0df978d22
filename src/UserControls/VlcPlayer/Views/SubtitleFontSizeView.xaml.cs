/*
 * Code-behind for the font size panel. It only loads its XAML markup here.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleFontSizeView : UserControl
    {
        public SubtitleFontSizeView()
        {
            InitializeComponent();
        }
    }
}
