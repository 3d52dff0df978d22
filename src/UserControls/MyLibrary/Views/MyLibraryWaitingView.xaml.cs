using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.MyLibrary.Views;

/// <summary>
///     Interaction logic for MyLibraryWaitingView.xaml
/// </summary>
public partial class MyLibraryWaitingView : UserControl
{
    public MyLibraryWaitingView()
    {
        // Loads the XAML layout; named elements are null until this runs.
        InitializeComponent();
    }
}
