/*
 * Code-behind for the recommended-delay panel. It only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class SubtitleDelayRecommendView : UserControl
    {
        public SubtitleDelayRecommendView()
        {
            InitializeComponent();
        }
    }
}
