// Stand-in for CefSharp's extension methods (package not served): the calls src makes on a
// browser and a cookie manager.
namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void Back(this IWebBrowser browser)
        {
            browser.GetBrowser().GoBack();
        }

        public static void Reload(this IWebBrowser browser)
        {
            browser.GetBrowser().Reload();
        }

        /// <summary>
        /// The stand-in browser renders no page, so there is nothing to zoom.
        /// </summary>
        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel)
        {
        }

        public static ICookieManager GetCookieManager(this IWebBrowser browser)
        {
            return CookieManager.Global;
        }
    }

    public static class AsyncExtensions
    {
        public static Task<bool> SetCookieAsync(this ICookieManager cookieManager, string url, Cookie cookie)
        {
            return Task.FromResult(cookieManager.SetCookie(url, cookie));
        }
    }
}
