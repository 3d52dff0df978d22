/*
 * Code-behind for the playlist list view that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views
{
    /// <summary>
    /// PlaylistListView.xaml 的交互逻辑
    /// </summary>
    public partial class PlaylistListView : UserControl
    {
        public PlaylistListView()
        {
            InitializeComponent();
        }
    }
}
