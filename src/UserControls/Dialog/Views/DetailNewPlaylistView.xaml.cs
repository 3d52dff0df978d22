/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent;
 * no other behavior is added in this class.
 */
using DalroTia.Resources.Helper;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// DetailNewPlaylistView.xaml 的交互逻辑
/// </summary>
public partial class DetailNewPlaylistView : UserControl
{
    public DetailNewPlaylistView()
    {
        InitializeComponent();
    }
}
