/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content and adds no
 * behavior of its own.
 */
namespace DalroTia.Resources.UserControls.FirstLevel.Featured.Views
{
    /// <summary>
    /// Interaction logic for FeaturedCatMoreView.xaml
    /// </summary>
    public partial class FeaturedCatMoreView : System.Windows.Controls.UserControl
    {
        public FeaturedCatMoreView()
        {
            InitializeComponent();
        }
    }
}
