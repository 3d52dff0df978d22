/*
 * View model for the subtitle font size panel. Like the font settings panel, it subscribes to
 * MessageSentEvent filtered to its own key and unsubscribes through UnloadedCommand. Its
 * SubtitleProperty comes either from a message carrying "SubtitleProperty" or, lazily, from
 * SubtitleContentViewModel.SharedSubtitleProperty. SubtitleFontSizeCommand changes FontSize on
 * that shared model one step at a time. The switch command only navigates back to
 * SubtitleFontSettingsView.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleFontSizeViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private SubtitlePropertyModel _subtitleProperty;
        public SubtitlePropertyModel SubtitleProperty { get => _subtitleProperty; set => SetProperty(ref _subtitleProperty, value); }

        public SubtitleFontSizeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            //注册事件
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.SubtitleFontSizeViewModel));
            //页面关闭
            UnloadedCommand = new DelegateCommand<object>((p) => { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); });
            //字幕功能切换
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Any parameter other than "Return" is ignored.
                if (p.Equals("Return"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleFontSettingsView } }));
            });
            // One lock object per view model instance, captured by the size command's closure, so
            // overlapping invocations on the same instance change FontSize one at a time.
            object monitor = new object();
            //字体大小
            SubtitleFontSizeCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    // With no model from a message and no shared model, the command returns
                    // without changing anything.
                    EnsureSubtitleProperty();
                    if (SubtitleProperty is null)
                        return;
                    // "Decrease" lowers FontSize by one but never below 1: 2 becomes 1, and 1
                    // stays 1. Any other parameter raises it by one, with no upper bound in this
                    // code.
                    if (p.Equals("Decrease"))
                    {
                        if (SubtitleProperty.FontSize > 1)
                            SubtitleProperty.FontSize--;
                    }
                    else
                        SubtitleProperty.FontSize++;
                }
            });
        }

        /// <summary>
        /// This is the same lazy fill as in the font settings view model. It runs only while
        /// SubtitleProperty is unset, and a null shared value leaves it null.
        /// </summary>
        private void EnsureSubtitleProperty()
        {
            if (SubtitleProperty is not null)
                return;

            var sharedProperty = SubtitleContentViewModel.SharedSubtitleProperty;
            if (sharedProperty is not null)
                SubtitleProperty = sharedProperty;
        }

        /// <summary>
        /// 获取参数
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is { } parameter)
            {
                // Only a whole SubtitlePropertyModel is accepted here; messages with other keys
                // change nothing.
                if (parameter.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                    SubtitleProperty = subtitleProperty;
            }
        }


        /// <summary>
        /// 页面关闭
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }

        /// <summary>
        /// 字幕功能切换
        /// </summary>
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        /// <summary>
        /// 字体大小
        /// </summary>
        public DelegateCommand<object> SubtitleFontSizeCommand { get; set; }
    }
}
