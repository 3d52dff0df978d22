/*
 * Collapses the view model's subtitle "more" state when a left click lands anywhere in this
 * control except the more toggle or its border.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    public partial class VideoSubtitleLstView : UserControl
    {
        public VideoSubtitleLstView()
        {
            InitializeComponent();
            // The preview (tunnelling) phase sees the click before child elements can mark it
            // handled.
            PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as VideoSubtitleLstViewModel;

            if (dataContext is null || !dataContext.Subtitle.IsMore)
                return;

            // Clicks on the more toggle or its border are skipped, leaving them to those controls'
            // own handling.
            if (BorSubtitleMore.IsMouseOver || TBtnSubtitleMore.IsMouseOver)
                return;

            dataContext.Subtitle.IsMore = false;
        }
    }
}
