/*
 * Code-behind for the download task list view; its constructor only loads the layout declared in
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.Views
{
    /// <summary>
    /// DownloadLstTaskView.xaml の相互作用ロジック
    /// </summary>
    public partial class DownloadLstTaskView : UserControl
    {
        public DownloadLstTaskView()
        {
            InitializeComponent();
        }
    }
}
