using System.Windows;
using System.Windows.Controls;
using DalroTia.Resources.UserControls.FirstLevel.Views;

namespace DalroTia.Resources.UserControls.FirstLevel.Views
{
    /// <summary>
    /// HistoryView.xaml 的交互逻辑
    /// </summary>
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// The layout and its bindings to HistoryViewModel are in the XAML; no view model logic lives here.
        /// </summary>
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
