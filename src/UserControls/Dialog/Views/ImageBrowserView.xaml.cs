/*
 * Code-behind whose constructor only builds the XAML-defined content; the UserControl alias
 * selects the WPF control type.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// ImageBrowserView.xaml 的交互逻辑
/// </summary>
public partial class ImageBrowserView : UserControl
{
    public ImageBrowserView()
    {
        InitializeComponent();
    }
}
