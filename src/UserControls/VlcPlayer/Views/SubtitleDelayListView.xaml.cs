/*
 * Code-behind for the subtitle delay list. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleDelayListView : UserControl
    {
        public SubtitleDelayListView()
        {
            InitializeComponent();
        }
    }
}
