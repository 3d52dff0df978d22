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
        /// The layout and its bindings to SearchViewModel are in the XAML.
        /// </summary>
        public SearchView()
        {
            InitializeComponent();
        }






    }
}
