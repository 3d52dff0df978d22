/*
 * View model for the subtitle font settings panel. It holds one SubtitlePropertyModel and turns
 * button parameters into color edits or navigation messages. The constructor subscribes to
 * MessageSentEvent, but only to messages keyed with PrismManager.SubtitleFontSettingsViewModel,
 * and UnloadedCommand removes that subscription. SubtitleProperty is set either by an incoming
 * message or, on first command use, from SubtitleContentViewModel.SharedSubtitleProperty. Color
 * choices go through the color picker dialog and are written directly onto that model, while other
 * choices publish panel switches to SubtitleContentViewModel.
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
    internal class SubtitleFontSettingsViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private SubtitlePropertyModel _subtitleProperty;
        /// <summary>
        /// SetProperty raises change notification only when a different model instance is assigned.
        /// Edits to Foreground or Background happen on the model itself.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get => _subtitleProperty; set => SetProperty(ref _subtitleProperty, value); }

        public SubtitleFontSettingsViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            //注册事件
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.SubtitleFontSettingsViewModel));
            //页面关闭
            UnloadedCommand = new DelegateCommand<object>((p) => { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); });
            //字幕功能切换
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // The shared model is pulled in first so the Foreground and Background branches
                // have something to edit even before any SubtitleProperty message arrives. If both
                // the current and the shared model are null, those two branches do nothing.
                EnsureSubtitleProperty();
                // "Return" switches the content area back to SubtitleControlView. Any parameter
                // not matched below is forwarded unchanged as the panel to switch to.
                if (p.Equals("Return"))
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleControlView } }));
                else if (p.Equals("Foreground"))//字体颜色
                {
                    if (SubtitleProperty is not null)
                    {
                        // The color in effect before the dialog opens is kept so that any result
                        // other than Yes restores it. The picker gets the current color under
                        // "Color", and on Yes the new color is read from the key that matches the
                        // title.
                        string strForeground = SubtitleProperty.Foreground;
                        _dialog.ShowDialog(PrismManager.ColorPickerView, new DialogParameters { { "Title", "Foreground" }, { "Color", SubtitleProperty.Foreground } },
                        (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                                SubtitleProperty.Foreground = args.Parameters.GetValue<string>("Foreground");
                            else
                                SubtitleProperty.Foreground = strForeground;
                        });
                    }
                }
                else if (p.Equals("Background"))//字体背景
                {
                    if (SubtitleProperty is not null)
                    {
                        // This mirrors the Foreground branch. The local named strForeground holds
                        // the previous Background value.
                        string strForeground = SubtitleProperty.Background;
                        _dialog.ShowDialog(PrismManager.ColorPickerView, new DialogParameters { { "Title", "Background" }, { "Color", SubtitleProperty.Background } },
                        (args) =>
                        {
                            if (args.Result == ButtonResult.Yes)
                                SubtitleProperty.Background = args.Parameters.GetValue<string>("Background");
                            else
                                SubtitleProperty.Background = strForeground;
                        });
                    }
                }
                else if (p.Equals("Position"))//字幕位置
                {
                    // "Position" sends two messages in order: first a switch back to
                    // SubtitleControlView, then a separate "Position" flag to the same receiver.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleControlView } }));
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "Position", true } }));
                }
                else
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", p } }));
            });
        }

        /// <summary>
        /// Fills SubtitleProperty from the shared model only when none is held. An existing value
        /// is never overwritten, and a null shared value leaves it null.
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
                // A whole SubtitlePropertyModel replaces the current one. Otherwise a single
                // Foreground or Background string is applied to the existing model, with
                // Foreground taking priority if both keys are present. Nothing changes while no
                // model is held.
                if (parameter.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                    SubtitleProperty = subtitleProperty;
                else if (SubtitleProperty is not null)
                {
                    if (parameter.GetValueOrDefault("Foreground") is string foreground)
                        SubtitleProperty.Foreground = foreground;
                    else if (parameter.GetValueOrDefault("Background") is string background)
                        SubtitleProperty.Background = background;
                }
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
    }
}
