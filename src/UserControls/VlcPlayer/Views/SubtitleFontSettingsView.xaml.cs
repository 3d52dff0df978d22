/*
 * Code-behind for the font settings panel. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleFontSettingsView : UserControl
    {
        public SubtitleFontSettingsView()
        {
            InitializeComponent();
        }
    }
}
