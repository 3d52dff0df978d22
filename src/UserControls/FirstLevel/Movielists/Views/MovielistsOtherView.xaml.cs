/*
 * Code-behind with no logic of its own; the constructor just calls InitializeComponent to load the
 * control's XAML layout.
 */
using DalroTia.Resources.Models;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.Views
{
    /// <summary>
    /// MovielistsOtherView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsOtherView : UserControl
    {
        public MovielistsOtherView()
        {
            InitializeComponent();
        }
    }
}
