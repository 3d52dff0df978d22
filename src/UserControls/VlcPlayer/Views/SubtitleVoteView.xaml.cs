/*
 * Code-behind for the subtitle vote panel. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleVoteView : UserControl
    {
        public SubtitleVoteView()
        {
            InitializeComponent();
        }
    }
}
