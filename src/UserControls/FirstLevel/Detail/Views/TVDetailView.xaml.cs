/*
 * Code-behind for the TV detail view. MessageSentEvent messages keyed to TVDetailView open popups,
 * select seasons or years, toggle the episode button, clear the watch-plan selection or scroll. An
 * Enter key press on a list item is forwarded to the TV detail view model as a DetailLoadCommand
 * carrying that item's DataContext.
 */
using DalroTia.Resources.Helper;
using Prism.Events;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.Views
{
    /// <summary>
    /// TVDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class TVDetailView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public TVDetailView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // Unlike the movie view, handling is marshalled to the UI thread, so publishers may
            // run on any thread.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, threadOption: ThreadOption.UIThread, keepSubscriberReferenceAlive: false, msg => msg.Key.Equals(Extensions.PrismManager.TVDetailView));
        }
        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object> vs = message.Value; if (vs == null) { return; }
            // Keys are checked in this order, and only the first one present is applied.
            if (vs.ContainsKey("PopLangSelect")) { PopLangSelect.IsOpen = (vs["PopLangSelect"] as bool?) == true; return; }
            if (vs.ContainsKey("PopupMovielist")) { PopupMovielist.IsOpen = (vs["PopupMovielist"] as bool?) == true; return; }
            // A missing or non-int value selects index 0.
            if (vs.ContainsKey("LstSeason")) { LstSeason.SelectedIndex = (vs["LstSeason"] as int?).GetValueOrDefault(); return; }
            if (vs.ContainsKey("LstYears")) { LstYears.SelectedIndex = (vs["LstYears"] as int?).GetValueOrDefault(); return; }
            if (vs.ContainsKey("TbtnEpisode")) { TbtnEpisode.IsChecked = (vs["TbtnEpisode"] as bool?) == true; return; }
            // Clears the selection whatever value is sent.
            if (vs.ContainsKey("LstWatchPlan")) { LstWatchPlan.SelectedIndex = -1; return; }
            if (vs.ContainsKey("SViewer"))
            {
                // A double scrolls to that offset; anything else scrolls just past Border and
                // StkActor, so heights of 300 and 120 give an offset of 420.
                if (vs["SViewer"] is double offset)
                {
                    SViewer.ScrollToVerticalOffset(offset);
                }
                else { SViewer.ScrollToVerticalOffset(Border.ActualHeight + StkActor.ActualHeight); }
            }
        }

        private void ListViewItem_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (e.OriginalSource is ListViewItem lvi)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(Extensions.PrismManager.TVDetailViewModel, new Dictionary<string, object> { { "DetailLoadCommand", lvi.DataContext } }));
                }
            }
        }
    }
}
