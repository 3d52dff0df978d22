using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryWatchedView.xaml
/// </summary>
public partial class MyLibraryWatchedView : UserControl
{
    public MyLibraryWatchedView()
    {
        // Loads the XAML layout; named elements are null until this runs.
        InitializeComponent();
    }
}
