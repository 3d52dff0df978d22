/*
 * Code-behind whose constructor only builds the XAML-defined content through InitializeComponent
 * and adds no further behavior.
 */
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.Dialog.Views;
/// <summary>
/// CommentReportView.xaml 的交互逻辑
/// </summary>
public partial class CommentReportView : UserControl
{
    public CommentReportView()
    {
        InitializeComponent();
    }
}
