/*
 * Code-behind that only loads the view's XAML content through InitializeComponent; the imported
 * models and view models go unused in this code.
 */
using System.Windows;
using System.Windows.Controls;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.Dialog.ViewModels;

namespace DalroTia.Resources.UserControls.Dialog.Views;

/// <summary>
/// ActorView.xaml 的交互逻辑
/// </summary>
public partial class ActorView : UserControl
{
    public ActorView()
    {
        InitializeComponent();
    }
}
