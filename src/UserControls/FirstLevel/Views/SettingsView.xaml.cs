/*
 * Builds the settings view and, when the global IsOld setting is false, caps its width at 1500.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalroTia.Resources.UserControls.FirstLevel.Views;

/// <summary>
/// SettingsView.xaml 的交互逻辑
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        if (!App.GlobalVariable.SettingConstant.IsOld)
        {
            MaxWidth = 1500;
        }
    }
}
