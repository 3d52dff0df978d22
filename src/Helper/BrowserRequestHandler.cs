/*
 * Decides, for each navigation in a CefSharp browser, whether CEF may go ahead, and writes the
 * requested URL into shared global state as it does so. Only OnBeforeBrowse has logic. The other
 * IRequestHandler members return fixed values that leave CEF to its defaults or let it cancel the
 * request.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CefSharp;

namespace DalroTia.Resources.Helper;

public class BrowserRequestHandler : IRequestHandler
{
    public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
    {
        if (App.GlobalVariable.SettingConstant.IsOld)
        {
            App.GlobalVariable.Request = request.Url;
            return request.Url.Contains("dalrotia://");
        }
        else
        {
            // The ?? binds before the ?:, so a URL equal to the stored one clears it to null and
            // any other URL replaces it. Navigating to A, then A, then A again leaves A, then
            // null, then A.
            App.GlobalVariable.Request = App.GlobalVariable.Request?.Equals(request.Url) ?? false ? null : request.Url;
            return request.Url.Contains("dalrotia://") ||
                   request.Url.Contains("https://www.streamportal.example/index/index/detail") ||
                   request.Url.Contains("https://www.streamportal.example/index/index/tvdetail") ||
                   request.Url.Contains("https://www.streamportal.example/movie/") ||
                   request.Url.Contains("https://www.streamportal.example/tvshow/") ||
                   request.Url.Contains(App.GlobalVariable.ServerVariable.url_MyList) ||
                   request.Url.Contains(App.GlobalVariable.ServerVariable.url_Watchinglist);
        }
    }
    public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
    {
        return false;
    }

    /// <summary>
    /// Returning null tells CefSharp to use its default resource handling.
    /// </summary>
    public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
    {
        return default!;
    }

    /// <summary>
    /// The callback is disposed without being used and false is returned, so CEF cancels the
    /// request at once rather than continuing past the certificate error.
    /// </summary>
    public bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
    {
        callback.Dispose();
        return false;
    }

    public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {

    }

    public bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
    {
        return false;
    }

    public void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath)
    {

    }

    public bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
    {
        return false;
    }

    public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorString)
    {

    }

    public void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {

    }

    public bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
    {
        return false;
    }
}
