using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Views
{
    /// <summary>
    /// SearchView.xaml 的交互逻辑
    /// </summary>
    public partial class SearchView : UserControl
    {
        /// <summary>
        /// Placeholder page; the layout is only an empty grid.
        /// </summary>
        public SearchView()
        {
            InitializeComponent();
        }






    }
}
