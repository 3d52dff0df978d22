/*
 * Code-behind for a user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views;

public partial class ActorDetailView : UserControl
{
    public ActorDetailView()
    {
        InitializeComponent();
    }
}
