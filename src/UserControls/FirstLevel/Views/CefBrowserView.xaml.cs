/*
 * Hosts a CefSharp browser and drives it through messages on the shared Prism MessageSentEvent.
 * The constructor installs custom menu and request handlers and subscribes only to messages keyed
 * for this view. A "Loaded" message sends the browser instance back to the view model, an
 * "Address" string loads that URL, and "Reload" reloads the page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Extensions;
using System.Windows.Threading;
using static DalroTia.Resources.Extensions.PrismManager;
using Prism.Events;
using CefSharp;


namespace DalroTia.Resources.UserControls.FirstLevel.Views;

/// <summary>
/// CefBrowserView.xaml 的交互逻辑
/// </summary>
public partial class CefBrowserView : UserControl
{
    #region 变量
    private readonly IEventAggregator _eventAggregator;

    #endregion
    public CefBrowserView(IEventAggregator eventAggregator)
    {
        InitializeComponent();
        if (!App.GlobalVariable.SettingConstant.IsOld)
        {
            grid.Margin = new Thickness(50, 0, 50, 0);
        }

        CefBrowser.MenuHandler = new MenuHandler();
        CefBrowser.RequestHandler = new Helper.BrowserRequestHandler();

        _eventAggregator = eventAggregator;
        // Passing false makes the subscription hold a weak reference, so it does not keep this
        // view alive. PublisherThread means the handler runs on whatever thread published the
        // message.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false,
            (msg) => msg.Key.Equals(PrismManager.CefBrowserView));


    }

    private void OnMessageReceived(KeyDictionary message)
    {

        var msg = message.Value;
        if (msg != null)
        {
            // Each branch returns, so a message carrying both "Loaded" and "Address" only sends
            // the browser back.
            if (msg.ContainsKey("Loaded"))
            {
                _eventAggregator?.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(CefBrowserViewModel,
                    new Dictionary<string, object>
                    {
                        ["CefBrowser"] = CefBrowser,
                    }));
                return;
            }
            // A missing or non-string "Address" falls through to the "Reload" check.
            if (msg.GetValueOrDefault("Address") is string url)
            {
                CefBrowser.LoadUrl(url);
                return;
            }


            if (msg.ContainsKey("Reload"))
            {
                CefBrowser.Reload();
            }

        }
    }

}
