/*
 * Code-behind for the collected playlists view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Movielists.Views
{
    /// <summary>
    /// MovielistsCollectionsView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsCollectionsView : UserControl
    {
        public MovielistsCollectionsView()
        {
            InitializeComponent();
        }
    }
}
