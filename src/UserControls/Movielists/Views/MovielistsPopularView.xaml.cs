/*
 * Code-behind for the popular playlists view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Movielists.Views
{
    /// <summary>
    /// MovielistsPopularView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsPopularView : UserControl
    {
        public MovielistsPopularView()
        {
            InitializeComponent();
        }
    }
}
