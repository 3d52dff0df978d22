/*
 * Code-behind for the user's own playlists view, which just loads its XAML.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Movielists.Views
{
    /// <summary>
    /// MovielistsMineView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsMineView : UserControl
    {
        public MovielistsMineView()
        {
            InitializeComponent();
        }
    }
}
