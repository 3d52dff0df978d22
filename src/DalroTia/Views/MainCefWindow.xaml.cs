/*
 * Code-behind for the browser-hosted main window, driven entirely by messages from Prism's event
 * aggregator. The constructor subscribes to MessageSentEvent, and each message addressed to this
 * window carries a dictionary whose keys select one action. That action closes or activates the
 * window, closes the user-info popup, shows a tray balloon, or syncs the left sidebar selection.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using HandyControl.Data;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using Prism.Events;
using Prism.Regions;

namespace DalroTia.Views
{
    public partial class MainCefWindow : Window
    {
        private readonly IRegionManager _regionManager;

        private readonly IEventAggregator _eventAggregator;

        public MainCefWindow(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // Prism runs the handler on the publishing thread and holds only a weak reference to
            // it. The filter keeps only messages whose Key equals PrismManager.MainCefWindow.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MainCefWindow));
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            // Only the first matching key in this chain takes effect, so a message carrying both
            // "Close" and "Activate" only closes.
            if (message.Value is { } keyValues)
            {
                if (keyValues.ContainsKey("Close"))
                {
                    Close();
                }
                else if (keyValues.ContainsKey("Activate"))
                {
                    Activate();
                }
                else if (keyValues.ContainsKey("PopUserInfo"))
                {
                    PopUserInfo.IsOpen = false;
                }
                else if (keyValues.ContainsKey("NotifyIcon"))
                {
                    Noti.ShowBalloonTip("DalroTia", "Application background running", NotifyIconInfoType.None);
                }
                else
                {
                    // GetValueOrDefault yields null for a missing key, so the pattern skips unless
                    // an int is present; index 0 hides the back button, any other index shows it.
                    if (keyValues.GetValueOrDefault("LstLeftSidebarIndex") is int value)
                    {
                        LstLeftSidebar.SelectedIndex = value;
                        BtnGoBack.Visibility = value == 0 ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
            }
        }

        private Point pre, cur;
    }
}
