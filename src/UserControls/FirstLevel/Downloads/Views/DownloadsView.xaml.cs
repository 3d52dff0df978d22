/*
 * Loads the downloads view's XAML; when the IsOld setting is on, it lifts the width cap and gives
 * Ctr a 50-unit left and top margin.
 */
using DalroTia.Resources.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.Views
{
    /// <summary>
    /// DownloadsView.xaml の相互作用ロジック
    /// </summary>
    public partial class DownloadsView : UserControl
    {
        public DownloadsView()
        {
            InitializeComponent();
            if (App.GlobalVariable.SettingConstant.IsOld)
            {
                this.MaxWidth = double.PositiveInfinity;
                Ctr.Margin = new Thickness(50, 50, 0, 0);
            }
        }
    }
}
