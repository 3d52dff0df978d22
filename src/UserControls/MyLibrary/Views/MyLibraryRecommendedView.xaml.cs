using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryRecommendedView.xaml
/// </summary>
public partial class MyLibraryRecommendedView : UserControl
{
    public MyLibraryRecommendedView()
    {
        // Loads the XAML layout; named elements are null until this runs.
        InitializeComponent();
    }
}
