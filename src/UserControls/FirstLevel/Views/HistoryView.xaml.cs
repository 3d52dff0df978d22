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
        /// Placeholder page with an empty grid; no view model logic lives here.
        /// </summary>
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
