/*
 * Code-behind for a user control whose constructor only runs its XAML initialization.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Featured.Views
{
    /// <summary>
    /// Interaction logic for FeaturedView.xaml
    /// </summary>
    public partial class FeaturedView : System.Windows.Controls.UserControl
    {
        public FeaturedView()
        {
            InitializeComponent();
        }
    }
}
