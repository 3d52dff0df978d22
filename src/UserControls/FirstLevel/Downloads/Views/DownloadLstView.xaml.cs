/*
 * Code-behind for the download list view, whose constructor only loads the layout declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.Views
{
    /// <summary>
    /// DownloadLstView.xaml の相互作用ロジック
    /// </summary>
    public partial class DownloadLstView : UserControl
    {
        public DownloadLstView()
        {
            InitializeComponent();
        }
    }
}
