/*
 * Code-behind for the transcode panel. It only loads its XAML markup here.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleTranscodeView : UserControl
    {
        public SubtitleTranscodeView()
        {
            InitializeComponent();
        }
    }
}
