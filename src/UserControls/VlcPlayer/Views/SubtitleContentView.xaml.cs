/*
 * Code-behind for the subtitle area. It takes event-aggregator messages keyed to this view and
 * turns each drag step into a change of the view model's subtitle Position, or detaches itself
 * when asked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using Prism.Events;

namespace DalroTia.Resources.UserControls.VlcPlayer.Views
{
    ///<summary>
    ///SubtitleContentView.xaml 的交互逻辑
    ///</summary>
    public partial class SubtitleContentView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;

        public SubtitleContentView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;

            // The view model sends the drag steps of positioning mode, and "Unsubscribe" on unload,
            // to this view's key.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
                msg => msg.Key.Equals(PrismManager.SubtitleContentView));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dic = message.Value;

            if (dic == null)
            {
                return;
            }

            if (dic.ContainsKey("Unsubscribe"))
            {
                // The subscription was made with keepSubscriberReferenceAlive false, so Prism
                // holds the view only weakly. Without this call the handler could still run until
                // the view is collected.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }

            // 字幕拖动:上移为正,按字幕区域高度换算成位置比例(Position 为底边距 / 高度)
            if (dic.GetValueOrDefault("SubtitleMargin") is double margin &&
                DataContext is SubtitleContentViewModel viewModel &&
                GridSubtitle.ActualHeight > 0)
            {
                // A 30 px upward step on a 300 px grid adds 0.1, so 0.95 becomes 1.05 and is
                // clamped to 1. The ActualHeight check above keeps a zero height from the division
                // before layout.
                viewModel.SubtitleProperty.Position = Math.Clamp(viewModel.SubtitleProperty.Position + margin / GridSubtitle.ActualHeight, 0, 1);
            }
        }
    }
}
