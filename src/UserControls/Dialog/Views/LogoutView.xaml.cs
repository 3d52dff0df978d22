/*
 * Code-behind for the logout dialog view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// LogoutView.xaml 的交互逻辑
    /// </summary>
    public partial class LogoutView : UserControl
    {
        public LogoutView()
        {
            InitializeComponent();
        }
    }
}
