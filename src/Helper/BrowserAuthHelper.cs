/*
 * Opens a web page with the signed-in user's auth token added as a query parameter, while a modal
 * loading dialog waits for the token request. Only one open runs at a time; the flag is cleared
 * when the dialog closes, and navigation happens only if the dialog returns Yes with a non-blank
 * "request" value.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Interface;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.Helper;

public static class BrowserAuthHelper
{
    /// <summary>
    /// Either 0 or 1, switched with Interlocked so concurrent callers need no lock.
    /// </summary>
    private static int _isOpening;

    public static void OpenAuthenticated(IDialogService dialogService, string baseUrl)
    {
        NavigateAuthenticated(dialogService,
                              baseUrl,
                              targetUrl => Process.Start(new ProcessStartInfo(targetUrl){ UseShellExecute = true }));
    }

    public static void NavigateAuthenticated(IDialogService dialogService, string baseUrl, Action<string> navigate)
    {
        // A second call while a dialog is open returns silently; it is not queued.
        if (Interlocked.CompareExchange(ref _isOpening, 1, 0) != 0) return;
        // The token request starts before the dialog is shown and is passed to it through the
        // "task" parameter.
        var task = GetAuthenticatedUrlAsync(baseUrl);
        dialogService.ShowDialog(PrismManager.LoadingView,
                                 new DialogParameters { { "task", task }, { "CanClose", false } },
                                 result =>
                                 {
                                     // The flag is cleared first, so a cancelled dialog or a
                                     // failed navigation still allows the next open.
                                     Interlocked.Exchange(ref _isOpening, 0);
                                     if (result.Result == ButtonResult.Yes &&
                                         result.Parameters.TryGetValue<string>("request", out var request) &&
                                         !string.IsNullOrWhiteSpace(request))
                                     {
                                         try
                                         {
                                             navigate(request);
                                         }
                                         catch (Exception ex)
                                         {
                                             AppLogger.Warning($"Web navigation failed: {ex.GetType().Name}", "BrowserAuth");
                                         }
                                     }
                                 });
    }

    private static async Task<string> GetAuthenticatedUrlAsync(string baseUrl)
    {
        // Falls back to the plain base URL when no user is signed in, when the token is blank, or
        // when the request throws.
        var targetUrl = baseUrl;
        try
        {
            if (App.GlobalVariable.UserInfo is not null)
            {
                var auth = IFHandle.Analyze<string>(await MbpInterface.Auth_tokenAsync(), out var codeMsg, "auth");
                if (auth is not null && !string.IsNullOrWhiteSpace(auth))
                {
                    targetUrl = AppendAuth(baseUrl, auth);
                }
                else
                {
                    AppLogger.Warning($"Web authorization failed: code={codeMsg.code}", "BrowserAuth");
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Web authorization failed: {ex.GetType().Name}", "BrowserAuth");
        }

        return targetUrl;
    }

    private static string AppendAuth(string baseUrl, string auth)
    {
        // A base URL that already has '?' gets '&auth=', otherwise '?auth='. The token is escaped
        // so characters like '&' or '=' cannot break the query.
        var separator = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return baseUrl + separator + "auth=" + Uri.EscapeDataString(auth);
    }
}
