/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent
 * and adds no further behavior.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// DetailDownloadView.xaml 的交互逻辑
/// </summary>
public partial class DetailDownloadView : UserControl
{
    public DetailDownloadView()
    {
        InitializeComponent();
    }
}
