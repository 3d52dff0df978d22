using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Views
{
    /// <summary>
    /// NewsCenterView.xaml 的交互逻辑
    /// </summary>
    public partial class NewsCenterView : UserControl
    {
        /// <summary>
        /// The layout and its bindings to NewsCenterViewModel are in the XAML; there is no code-behind logic.
        /// </summary>
        public NewsCenterView()
        {
            InitializeComponent();
        }
    }
}
