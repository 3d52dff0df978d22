// Stand-in for CefSharp.Wpf's ChromiumWebBrowser (package not served): no browser engine. It shows
// the address as text, asks the RequestHandler before each navigation, keeps a back history and
// raises AddressChanged and LoadingStateChanged as a page load would.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        /// <summary>
        /// Setting Address directly only changes the shown text and raises AddressChanged.
        /// CefSharp's browser loads the page when Address is set, but here that path skips the
        /// RequestHandler, the loading events and the history.
        /// </summary>
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser), new PropertyMetadata(null, OnAddressChanged));

        private readonly Stack<string> _history = new();
        private readonly TextBlock _addressText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        private readonly Browser _browser;

        public ChromiumWebBrowser()
        {
            _browser = new Browser(this);
            Content = _addressText;
        }

        public event DependencyPropertyChangedEventHandler? AddressChanged;

        public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;

        public string? Address
        {
            get => (string?)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public IContextMenuHandler? MenuHandler { get; set; }

        public IRequestHandler? RequestHandler { get; set; }

        public bool CanGoBack => _history.Count > 0;

        public void LoadUrl(string url)
        {
            Navigate(url, true);
        }

        public IBrowser GetBrowser()
        {
            return _browser;
        }

        /// <summary>
        /// A navigation the RequestHandler cancels leaves the address as it is; either way the load
        /// ends on a later dispatcher turn, as a real load does.
        /// </summary>
        private void Navigate(string url, bool addToHistory)
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            // userGesture and isRedirect are always passed as false, and the same object serves as
            // browser and frame. CefSharp reports the real values for each navigation.
            var cancelled = RequestHandler?.OnBeforeBrowse(this, _browser, _browser, new Request(url), false, false) == true;
            if (!cancelled)
            {
                if (addToHistory && !string.IsNullOrEmpty(Address))
                {
                    _history.Push(Address);
                }
                Address = url;
            }
            Dispatcher.BeginInvoke(() => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false)), DispatcherPriority.Background);
        }

        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = (ChromiumWebBrowser)d;
            browser._addressText.Text = e.NewValue as string ?? string.Empty;
            browser.AddressChanged?.Invoke(browser, e);
        }

        private sealed class Browser : IBrowser, IFrame
        {
            private readonly ChromiumWebBrowser _owner;

            public Browser(ChromiumWebBrowser owner)
            {
                _owner = owner;
            }

            public void GoBack()
            {
                if (_owner._history.Count > 0)
                {
                    _owner.Navigate(_owner._history.Pop(), false);
                }
            }

            public void Reload()
            {
                if (!string.IsNullOrEmpty(_owner.Address))
                {
                    _owner.Navigate(_owner.Address, false);
                }
            }
        }

        private sealed class Request : IRequest
        {
            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }
    }
}
