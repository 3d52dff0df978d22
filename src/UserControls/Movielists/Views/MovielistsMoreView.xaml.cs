/*
 * Code-behind for the playlist category view; it only runs InitializeComponent.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Movielists.Views
{
    /// <summary>
    /// MovielistsMoreView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsMoreView : UserControl
    {
        public MovielistsMoreView()
        {
            InitializeComponent();
        }
    }
}
