/*
 * Code-behind for the playlist rank view that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views
{
    /// <summary>
    /// PlaylistRankView.xaml 的交互逻辑
    /// </summary>
    public partial class PlaylistRankView : UserControl
    {
        public PlaylistRankView()
        {
            InitializeComponent();
        }
    }
}
