// Stand-in for CefSharp's interfaces and enums (package not served): the members src implements
// or calls, and the few that the stand-in browser needs to navigate back and reload.
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public interface IWebBrowser
    {
        bool CanGoBack { get; }

        void LoadUrl(string url);

        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        void GoBack();

        void Reload();
    }

    /// <summary>
    /// Empty in this stub, unlike CefSharp's IFrame, which offers members such as Url and LoadUrl.
    /// </summary>
    public interface IFrame
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IRequestCallback : IDisposable
    {
    }

    public interface IAuthCallback
    {
    }

    public interface IResourceRequestHandler
    {
    }

    public interface ISslInfo
    {
    }

    public interface ISelectClientCertificateCallback
    {
    }

    /// <summary>
    /// No named values here, while CefSharp's CefErrorCode lists network error codes. The two enums
    /// below likewise carry none of their library values.
    /// </summary>
    public enum CefErrorCode
    {
    }

    public enum WindowOpenDisposition
    {
    }

    public enum CefTerminationStatus
    {
    }

    /// <summary>
    /// The members are those of BrowserRequestHandler in Helper/BrowserRequestHandler.cs, the project's implementation.
    /// </summary>
    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);

        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);

        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);

        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);

        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);

        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);

        void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath);

        bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);

        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorString);

        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);

        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
    }

    public interface IContextMenuParams
    {
    }

    public interface IMenuModel
    {
        /// <summary>
        /// Clear is the only member here. CefSharp's IMenuModel also adds, removes and queries menu
        /// items.
        /// </summary>
        bool Clear();
    }

    public interface IRunContextMenuCallback
    {
    }

    public enum CefMenuCommand
    {
    }

    public enum CefEventFlags
    {
    }

    /// <summary>
    /// Implemented by the project's MenuHandler. The stand-in browser opens no context menu, so it
    /// never calls these.
    /// </summary>
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);

        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);

        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ICookieManager
    {
        bool SetCookie(string url, Cookie cookie);
    }
}
