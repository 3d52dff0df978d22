/*
 * Code-behind for the audio track list. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class VideoAudioLstView : UserControl
    {
        public VideoAudioLstView()
        {
            InitializeComponent();
        }
    }
}
