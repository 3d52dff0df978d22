using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryFavoritesView.xaml
/// </summary>
public partial class MyLibraryFavoritesView : UserControl
{
    public MyLibraryFavoritesView()
    {
        // Loads the XAML layout; named elements are null until this runs.
        InitializeComponent();
    }
}
