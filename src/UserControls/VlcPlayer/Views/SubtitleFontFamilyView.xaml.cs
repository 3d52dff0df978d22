/*
 * Code-behind for the font family panel. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleFontFamilyView : UserControl
    {
        public SubtitleFontFamilyView()
        {
            InitializeComponent();
        }
    }
}
