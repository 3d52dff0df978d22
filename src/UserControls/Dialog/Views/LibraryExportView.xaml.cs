/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent
 * and adds no further logic.
 */
using DalroTia.Resources.Helper;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// LibraryExportView.xaml 的交互逻辑
/// </summary>
public partial class LibraryExportView : UserControl
{
    public LibraryExportView()
    {
        InitializeComponent();
    }
}
