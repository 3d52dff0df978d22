/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;

public partial class TooltipView : UserControl
{
    public TooltipView()
    {
        InitializeComponent();
    }
}
