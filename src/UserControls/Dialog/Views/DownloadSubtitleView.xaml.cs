/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent;
 * the UserControl alias picks the WPF type over the Windows Forms one.
 */
using DalroTia.Resources.Helper;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// DownloadSubtitleView.xaml 的交互逻辑
/// </summary>
public partial class DownloadSubtitleView : UserControl
{
    public DownloadSubtitleView()
    {
        InitializeComponent();
    }
}
