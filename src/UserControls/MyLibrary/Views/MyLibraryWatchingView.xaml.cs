using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryWatchingView.xaml
/// </summary>
public partial class MyLibraryWatchingView : UserControl
{
    public MyLibraryWatchingView()
    {
        // Loads the XAML layout; named elements are null until this runs.
        InitializeComponent();
    }
}
