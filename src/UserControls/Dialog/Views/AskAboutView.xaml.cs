/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent
 * and adds no further behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// AskAboutView.xaml 的交互逻辑
/// </summary>
public partial class AskAboutView : UserControl
{
    public AskAboutView()
    {
        InitializeComponent();
    }
}
