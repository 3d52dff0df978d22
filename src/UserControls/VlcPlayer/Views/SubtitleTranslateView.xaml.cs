/*
 * Code-behind for the translate panel. It only loads its XAML markup here.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleTranslateView : UserControl
    {
        public SubtitleTranslateView()
        {
            InitializeComponent();
        }
    }
}
