/*
 * Code-behind that loads its XAML layout and, once the view is loaded, passes the LstPriority list
 * view to ListViewReorderDragDrop.Attach so that helper can add its drag-and-drop handling.
 */
using DalroTia.Resources.Helper;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using ListView = System.Windows.Controls.ListView;
using UserControl = System.Windows.Controls.UserControl;

namespace DalroTia.Resources.UserControls.Dialog.Views;

/// <summary>
/// AudioLanguagePriorityView.xaml 的交互逻辑
/// </summary>
public partial class AudioLanguagePriorityView : UserControl
{
    public AudioLanguagePriorityView()
    {
        InitializeComponent();

        // Attaching in Loaded runs after LstPriority is part of the visual tree; Loaded can fire
        // again if the view is re-added, calling Attach again.
        this.Loaded += (_, _) =>
        {
            ListViewReorderDragDrop.Attach(LstPriority);
        };
    }
}
