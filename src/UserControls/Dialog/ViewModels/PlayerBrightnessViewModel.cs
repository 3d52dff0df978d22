/*
 * Backs a brightness dialog whose slider changes are rate-limited before they reach the player.
 * Each change stores the newest value and starts a 50 ms timer. When the timer fires, only the
 * latest value is published over the event aggregator, and only if it differs from the last
 * published value by at least 0.01. NaN marks that nothing is pending or nothing has been
 * published yet. Closing flushes any pending value, and both opening and closing the dialog reset
 * the timer.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// 亮度调整对话框的ViewModel
    /// </summary>
    class PlayerBrightnessViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _eventAggregator;
        public PlayerBrightnessViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand<object>((p) =>
            {
                // Publishes the last dragged value immediately, because closing stops the timer
                // and clears the pending value before it would fire.
                FlushPendingPublish();
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
            ValueChangedCommand = new DelegateCommand<object>((p) =>
            {
                // This flag is set while OnDialogOpened assigns the initial value, so any change
                // event raised during that assignment is not sent back to the player.
                if (_suppressValueChanged)
                {
                    return;
                }

                if (p is RoutedPropertyChangedEventArgs<double> args)
                {
                    SchedulePublish(args.NewValue);
                }
            });
        }

        private bool _suppressValueChanged;

        private DispatcherTimer? _publishTimer;
        private double _lastPublished = double.NaN;
        private double _pendingPublish = double.NaN;

        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> ValueChangedCommand { get; set; }

        private double _brightness;
        public double Brightness
        {
            get { return _brightness; }
            set { SetProperty(ref _brightness, value); }
        }
        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            StopPublishTimer();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            StopPublishTimer();
            _suppressValueChanged = true;
            try
            {
                Brightness = parameters.GetValue<float>("value");
                // Treats the opening value as already published, so a later drag back to it sends
                // nothing.
                _lastPublished = Brightness;
                _pendingPublish = double.NaN;
            }
            finally
            {
                _suppressValueChanged = false;
            }
        }

        private void SchedulePublish(double value)
        {
            _pendingPublish = value;

            _publishTimer ??= new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };

            // Removing the handler before adding it keeps exactly one subscription, however often
            // this runs.
            _publishTimer.Tick -= PublishTimerOnTick;
            _publishTimer.Tick += PublishTimerOnTick;

            if (!_publishTimer.IsEnabled)
            {
                _publishTimer.Start();
            }
        }

        private void PublishTimerOnTick(object? sender, EventArgs e)
        {
            // Stopping first means each burst of changes produces at most one publish per 50 ms
            // window.
            _publishTimer?.Stop();
            FlushPendingPublish();
        }

        private void FlushPendingPublish()
        {
            if (double.IsNaN(_pendingPublish))
            {
                return;
            }

            var value = _pendingPublish;
            _pendingPublish = double.NaN;
            // Skips tiny moves. With 0.50 last published, a pending 0.505 is dropped, while 0.52
            // is sent and becomes the new reference.
            if (!double.IsNaN(_lastPublished) && Math.Abs(_lastPublished - value) < 0.01)
            {
                return;
            }

            _lastPublished = value;
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>()
            {
                { "Brightness",value}
            }));
        }

        private void StopPublishTimer()
        {
            try
            {
                _publishTimer?.Stop();
                // Dropping the timer makes the next SchedulePublish create a fresh one.
                _publishTimer = null;
            }
            catch
            {
            }
            _pendingPublish = double.NaN;
        }
    }
}
