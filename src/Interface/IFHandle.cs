/*
 * Builds, sends and post-processes the app's backend HTTP calls. Each call has its common
 * parameters filled in first. Depending on the call, the body is wrapped by JsonEncryptV2, boxed
 * by JsonEncryption or left plain. It is sent through RestSharp clients whose SocketsHttpHandler
 * can offer a client certificate, pins selected hosts by SPKI and chooses between the system proxy
 * and a direct IPv4 connection, retrying transient network failures. Successful responses are
 * scanned for the two forced-logout codes; a match sets a process-wide flag and raises
 * DeviceLoggedOut on the UI dispatcher, unless it falls inside the 15-second window opened by
 * ResetDeviceLoggedOutState after login. Analyze then turns a response string into a CodeMsgModel
 * and a typed payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalroTia.Resources.Context;
using DalroTia.Resources.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Forms = System.Windows.Forms;

namespace DalroTia.Resources.Interface
{
    /// <summary>
    /// All state is static and is read and written without locks, so every request path in the
    /// process shares one logout flag, one suppression deadline and one loaded client certificate.
    /// </summary>
    public static class IFHandle
    {
        /// <summary>
        /// Set to true only in TriggerDeviceLoggedOut and cleared only in
        /// ResetDeviceLoggedOutState; while it is true, CheckDeviceLoggedOut,
        /// HandleForcedLogoutIfNeeded and TriggerDeviceLoggedOut return early, so the logout event
        /// is raised at most once per login.
        /// </summary>
        private static bool _isDeviceLoggedOut;
        /// <summary>
        /// Deadline on the Environment.TickCount64 clock, in milliseconds; it starts at zero, so
        /// before the first login every tick count exceeds it and no suppression applies.
        /// </summary>
        private static long _suppressForcedLogoutUntil;

        /// <summary>
        /// Loaded lazily by BuildCertificateClientOptions and then reused by every
        /// certificate-based client and handler for the life of the process.
        /// </summary>
        private static X509Certificate2 Certificate { get; set; }

        // 设备被登出的全局事件
        public static event Action DeviceLoggedOut;

        /// <summary>设备是否已被强制登出。</summary>
        public static bool IsDeviceLoggedOut => _isDeviceLoggedOut;

        /// <summary>登录后 Timestamp 校验推迟失效的截止（防误杀）。</summary>
        public static long SuppressForcedLogoutUntil => _suppressForcedLogoutUntil;

        /// <summary>
        /// 是否应压制相关接口失败的 Toast。
        /// 设备已登出或处于登录后的保护窗口内时一律压制；
        /// 否则仅压制需要强制登出的 -10001/-10022。
        /// </summary>
        public static bool ShouldSuppressAuthErrorToast(int? code, string? message)
        {
            // Inside the window or after logout, the result is true whatever the code is,
            // including null or an ordinary business error.
            if (IsDeviceLoggedOut || Environment.TickCount64 < _suppressForcedLogoutUntil)
                return true;
            // Outside that window only the numeric code decides; message does not change the
            // result.
            return RequiresForcedLogout(code, message);
        }

        /// <summary>清除强制登出标记（登录成功后调用）；一段时间内防止残留信号误伤。</summary>
        public static void ResetDeviceLoggedOutState()
        {
            _isDeviceLoggedOut = false;
            _suppressForcedLogoutUntil = Environment.TickCount64 + 15000; // 登录后计时校验 15s
        }

        /// <summary>
        /// 仅以下两类错误码表示「本机会话/登录态真实失效」才允许强登出。
        ///   -10001 Signature error
        ///   -10022 Uid not_exists
        /// 其他业务错误一律只提示，绝不登出。
        /// </summary>
        public static bool RequiresForcedLogout(int? code, string? message)
        {
            // A null code compares unequal to both values, so it never forces a logout.
            return code == -10001 || code == -10022;
        }

        /// <summary>
        /// 检测响应内容是否包含设备被登出消息
        /// </summary>
        /// <param name="responseContent">响应内容</param>
        private static void CheckDeviceLoggedOut(string responseContent)
        {
            // Once logged out, parsing is skipped entirely, because nothing further could change
            // the state.
            if (IsDeviceLoggedOut)
            {
                return;
            }
            try
            {
                // A body that deserializes to null reaches HandleForcedLogoutIfNeeded, which then
                // returns without acting; a body that throws while parsing is dropped by the catch
                // below.
                var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(responseContent);
                HandleForcedLogoutIfNeeded(codeMsg);
            }
            catch
            {
                // 非 JSON 响应直接忽略，避免把登出检测干扰到正常的业务流程
            }
        }

        /// <summary>
        /// 若解析后的响应表示设备被强制登出，则触发全局登出信号
        /// </summary>
        public static bool HandleForcedLogoutIfNeeded(CodeMsgModel codeMsg)
        {
            // The return value reports whether the device is logged out after this call, so a
            // repeated signal still answers true.
            if (IsDeviceLoggedOut || codeMsg == null)
            {
                return IsDeviceLoggedOut;
            }

            // With no logged-in user there is no session to end, so even -10001/-10022 return
            // false here.
            if (!RequiresForcedLogout(codeMsg.code, codeMsg.msg) || App.GlobalVariable.UserInfo == null)
            {
                return false;
            }

            // Returns true even when TriggerDeviceLoggedOut drops the signal during the post-login
            // window; callers that need the real state can read IsDeviceLoggedOut.
            TriggerDeviceLoggedOut($"code: {codeMsg.code}, msg: {codeMsg.msg}");
            return true;
        }

        /// <summary>
        /// Guards run in this order: already logged out or no user means nothing happens; inside
        /// the suppression window the signal is logged and dropped; otherwise the flag is set and
        /// the event is scheduled.
        /// </summary>
        public static void TriggerDeviceLoggedOut(string reason)
        {
            // Runs on the UI thread when a dispatcher exists, because WPF windows can only be
            // closed from their own thread.
            void Raise()
            {
                // 强制登出前关掉可能正开着的「等待加载 / 提示」弹窗，避免盖在主页面上方
                CloseOverlayDialogs("LoadingView", "TooltipView");
                DeviceLoggedOut?.Invoke();
            }

            if (IsDeviceLoggedOut || App.GlobalVariable.UserInfo == null)
            {
                return;
            }
            // Example: login at tick 2,000,000 sets the deadline to 2,015,000, so a -10001 answer
            // to a request sent before the login and received at tick 2,010,000 is ignored.
            if (Environment.TickCount64 < _suppressForcedLogoutUntil)
            {
                AppLogger.Warning($"忽略登录后的过期登出信号 ({reason})");
                return;
            }
            // The flag is set before the event is dispatched, so responses handled while the UI
            // work is still queued see it and do not schedule a second event.
            _isDeviceLoggedOut = true;
            AppLogger.Warning($"设备已被登出 ({reason})");

            // With no WPF application object there are no overlay windows to close, so subscribers
            // are invoked directly on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // 无 UI 线程上下文时直接广播
                DeviceLoggedOut?.Invoke();
                return;
            }

            // 派发到 UI 线程执行
            dispatcher.BeginInvoke(new Action(Raise), DispatcherPriority.Normal);
        }

        /// <summary>关闭可能正开着的加载/提示遮罩（按内容类型名匹配），强制登出前调用。</summary>
        private static void CloseOverlayDialogs(params string[] contentTypeNames)
        {
            try
            {
                var app = Application.Current;
                if (app == null) return;
                // Set of short type names to match against each window's Content.
                var targets = new System.Collections.Generic.HashSet<string>(contentTypeNames);
                // The window list is copied first because closing a window removes it from
                // app.Windows during the loop.
                foreach (var window in app.Windows.OfType<Window>().ToList())
                {
                    // Matching is by the unqualified type name of the window's Content; for
                    // example, a window whose Content is a LoadingView instance is closed, while a
                    // window merely titled that is not.
                    if (window.Content?.GetType().Name is { } name && targets.Contains(name))
                    {
                        // A failure to close one window is ignored, so the remaining matches still
                        // close.
                        try { window.Close(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("CloseOverlayDialogs failed: " + ex.Message);
            }
        }

        // TLS 证书校验主机由目标 URI 动态决定。
        /// <summary>
        /// 统一创建 HTTP/HTTPS 请求处理器。
        /// - 仅在启用系统/IE 代理且本次请求确实经代理转发时才使用代理，否则清空代理并以 IPv4 Socket 直连。
        /// - TLS：可选注入客户端证书；需固定公钥的主机做 SPKI 校验，其余主机走标准校验。
        /// </summary>
        /// <param name="requestBaseUrl">HTTP/HTTPS 请求的 Base URL，用于确定校验主机</param>
        /// <param name="clientCertificate">本机 mTLS 客户端证书；为空时不提供客户端证书</param>
        private static SocketsHttpHandler CreateSocketsHandler(
            string requestBaseUrl,
            X509Certificate2? clientCertificate,
            bool useSystemProxy = true)
        {
            // 提取本次请求的 Host，用于证书校验
            string? requestHost = null;
            Uri? requestUri = null;
            // For an unparsable or relative URL both stay null: the validation callback then
            // relies on the request's own URI, and the proxy check falls back to its default URI.
            if (Uri.TryCreate(requestBaseUrl, UriKind.Absolute, out var u))
            {
                requestHost = u.Host;
                requestUri = u;
            }
            var sslOptions = new SslClientAuthenticationOptions();
            if (clientCertificate != null)
            {
                // The certificate is both placed in the collection and returned unconditionally by
                // the selection callback, so it is offered whatever issuers the server lists.
                sslOptions.ClientCertificates = new X509CertificateCollection { clientCertificate };
                sslOptions.LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate;
            }
            // Runs on each TLS handshake; the host used for the pin lookup is taken per request,
            // so one handler can serve several hosts.
            sslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                // 校验主机优先采用发送者请求的 Host；非 pin 域名保留标准验证
                var host = requestHost;
                if (sender is HttpRequestMessage req && req.RequestUri is { } sentUri)
                    host = sentUri.Host;
                // Converts to X509Certificate2 for the pinning check, keeping null when the server
                // sent no certificate.
                var cert2 = certificate as X509Certificate2
                    ?? (certificate is null ? null : new X509Certificate2(certificate));
                // Hosts that are not pinned are accepted only when the platform chain and name
                // checks reported no error.
                if (!SpkiPinning.ShouldPinHost(host))
                    return sslPolicyErrors == SslPolicyErrors.None;
                // A null host is passed as an empty string; for pinned hosts SpkiPinning.Validate
                // alone decides, and a refusal is logged before the handshake fails.
                var pinOk = SpkiPinning.Validate(host ?? "", cert2, chain, sslPolicyErrors);
                if (!pinOk)
                    AppLogger.Warning($"[Pinning] blocked TLS to {host}");
                return pinOk;
            };

            // 仅在调用方允许、未偏好直连、IE 代理已启用且本次请求确实经代理转发时才使用代理
            bool actualUseProxy = useSystemProxy && !NetworkConnectivityHelper.PreferDirectConnection
                && NetworkConnectivityHelper.IsInternetExplorerProxyEnabled()
                && IsSystemProxyInUse(requestUri);
            // Cookies are off, so no state is carried between calls. Pooled connections are
            // retired after two minutes, which makes later requests open new connections under the
            // current proxy decision. Connecting is capped at 30 seconds.
            var handler = new SocketsHttpHandler
            {
                UseCookies = false,
                UseProxy = actualUseProxy,
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                ConnectTimeout = TimeSpan.FromSeconds(30),
                SslOptions = sslOptions
            };

            // 未使用代理时：清空 Proxy，并以 IPv4 Socket 直连目标
            static void BuildTransport(SocketsHttpHandler h, string? hostToResolve, Uri? uri)
            {
                // With no proxy, the Proxy property is cleared so no default proxy can be picked
                // up.
                if (!h.UseProxy)
                {
                    // 禁用代理 → 绝对直连
                    h.Proxy = null;
                }

                if (!h.UseProxy)
                {
                    // The custom connect callback always opens an IPv4 TCP socket to the DNS
                    // endpoint, so on this direct path a host reachable only over IPv6 cannot be
                    // connected.
                    h.ConnectCallback = async (context, cancellationToken) =>
                    {
                        // NoDelay disables Nagle batching so small request writes go out
                        // immediately.
                        var socket = new Socket(AddressFamily.InterNetwork,
                            SocketType.Stream, ProtocolType.Tcp)
                        {
                            NoDelay = true
                        };
                        try
                        {
                            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                            // ownsSocket: true makes disposing the returned stream also close the
                            // socket.
                            return new NetworkStream(socket, ownsSocket: true);
                        }
                        catch
                        {
                            // On a failed or cancelled connect the socket is released before the
                            // original exception is rethrown to the handler.
                            socket.Dispose();
                            throw;
                        }
                    };
                }
            }

            BuildTransport(handler, requestHost, requestUri);
            return handler;
        }

        /// <summary>
        /// 判断目标 URI 是否真正会被系统/IE 代理转发。
        /// DefaultProxy.GetProxy(uri) 在直连时返回原 URI；
        /// 返回其他地址说明系统或 IE 代理链会承接本次请求。
        /// </summary>
        private static bool IsSystemProxyInUse(Uri? targetUri)
        {
            try
            {
                // These are the same preconditions the caller already checks, so the method also
                // gives a correct answer when used alone.
                if (NetworkConnectivityHelper.PreferDirectConnection
                    || !NetworkConnectivityHelper.IsInternetExplorerProxyEnabled())
                    return false;
                // When the target is unknown, a fixed HTTPS URI is used so that the system proxy
                // settings can still be queried.
                var uri = targetUri ?? new Uri("https://api.example/");
                var proxy = HttpClient.DefaultProxy.GetProxy(uri);
                // Example: if the system routes the target through a proxy host, GetProxy returns
                // that host's URI and the result is true; if the target is on the bypass list, the
                // same URI comes back and the result is false.
                return proxy != null && !proxy.Equals(uri);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>按给定工厂（true=系统/IE 代理链路，false=直连）执行请求，内置连接池恢复重试。</summary>
        private static async Task<RestResponse> ExecuteWithNetworkRetryAsync(
            Func<bool, RestClientOptions?> optionsFactory,
            RestRequest request)
        {
            // Holds the previous attempt's response; its error decides whether the next attempt
            // counts as proxy-related.
            RestResponse? last = null;
            // Trace: attempt 0 uses the proxy setting, and a success or a non-transient failure
            // returns at once. Attempt 1 waits 500 ms, refreshes the system proxy and tries again
            // the same way. Attempt 2 runs only if attempt 1 failed with a proxy-related error,
            // and then connects directly, so at most three sends are made.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    NetworkConnectivityHelper.RefreshSystemProxy();
                }
                // On the first attempt last is null, so this check is false and nothing is marked.
                var isProxyError = NetworkConnectivityHelper.IsProxyRelatedError(
                    last?.ErrorMessage,
                    last?.ErrorException);
                if (isProxyError)
                {
                    NetworkConnectivityHelper.MarkProxyUnusable(
                        last?.ErrorMessage ?? last?.ErrorException?.Message);
                }
                // 前两轮按系统/IE 代理配置发送；第三轮仅在代理相关错误后改为直连，否则结束
                bool useSystemProxy = attempt < 2 || !isProxyError;
                // Without a proxy-related error, a third send would just repeat the second, so the
                // loop stops and returns the last failure.
                if (attempt == 2 && !isProxyError)
                    break;

                var options = optionsFactory(useSystemProxy);
                // A null options object, for example when the client certificate cannot be loaded,
                // ends the loop with the previous response or a synthetic "Request unavailable"
                // error.
                if (options is null) return last ?? new RestResponse { ErrorMessage = "Request unavailable" };
                // A fresh client per attempt makes the factory build a new handler with that
                // attempt's proxy choice; it is disposed as soon as the response is read.
                using (var client = new RestClient(options))
                {
                    last = await client.ExecuteAsync(request).ConfigureAwait(false);
                    // Only transient network failures are retried; HTTP error responses and other
                    // failures return immediately.
                    if (last.IsSuccessful
                        || !NetworkConnectivityHelper.IsTransientNetworkError(last.ErrorMessage, last.ErrorException))
                        return last;
                }
            }
            // Reaching this point means at least one send has completed, because a null options
            // object on the first attempt returns earlier.
            return last!;
        }

        private static string? BaseEncryptUrl => App.GlobalVariable.ServerVariable.api_ssl3;

        /// <summary>
        /// 加密业务接口发送端URL。
        /// 如果调用方已经传入完整URL，必须原样发送，
        /// 不能再用 api_ssl3 + dic["module"] 重新拼接。
        /// </summary>
        private static string? ResolveEncryptRequestUrl(string? url, Dictionary<string, object>? dic)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            // Example: a base of "B/" with module "m" becomes "B/m"; with no module the trimmed
            // base alone is returned, and a null base yields "" or "/m".
            url = (BaseEncryptUrl ?? string.Empty).TrimEnd('/');
            var module = dic?.GetValueOrDefault("module")?.ToString();
            return string.IsNullOrWhiteSpace(module)
                ? url
                : url + "/" + module;
        }

        /// <summary>
        /// 客户端证书加密请求
        /// </summary>
        /// <param name="dic">业务参数字典，包含module(模块)和data(数据)</param>
        /// <param name="url">基础URL，默认为api_ssl3</param>
        /// <param name="path">可选的文件路径，用于上传文件</param>
        /// <param name="name">上传文件时的字段名，默认为"file"</param>
        /// <param name="contentType">上传文件的MIME类型，默认为"application/octet-stream"</param>
        public static async Task<string> ApiCertificateGetRequestAsync(Dictionary<string, object> dic,
            string? url = null, string? path = null, string name = "file",
            string contentType = "application/octet-stream", bool skipTokenRefresh = false)
        {
            // session_key 无效时必须用原 URL 重试；此处提前固定，避免传入/拼接 URL 差异导致重试指向错误目标
            var requestUrl = ResolveEncryptRequestUrl(url, dic);
            try
            {
                // Captures the session key in use before sending, so a later mismatch shows that
                // another request rotated it in the meantime.
                var keyAtSend = SessionStore.GetCredentialSnapshot()?.SessionKey;
                var responseText = await ExecuteEncryptRequestAsync(dic, requestUrl, path, name, contentType);

                // After a forced logout the response is returned as is and no session recovery is
                // attempted.
                if (IsDeviceLoggedOut)
                {
                    return responseText;
                }

                // session_key 无效时尝试恢复后重放请求；skipTokenRefresh 的调用不参与恢复。
                if (!skipTokenRefresh
                    && TokenRefresher.IsSessionInvalid(responseText)
                    && App.GlobalVariable.UserInfo != null)
                {
                    // 快速路径: 另一条请求可能刚完成轮换，本地 key 已换新；立即用新 key 重试一次
                    var currentKey = SessionStore.GetCredentialSnapshot()?.SessionKey;
                    // A newer, non-empty local key means the rejection came from the stale key, so
                    // the same URL and parameters are replayed at once with no delay.
                    if (!string.IsNullOrEmpty(currentKey) && !string.Equals(currentKey, keyAtSend, StringComparison.Ordinal))
                    {
                        AppLogger.Warning($"session_key 已轮换，立即用新 key 重试: {dic.GetValueOrDefault("module")}");
                        responseText = await ExecuteEncryptRequestAsync(dic, requestUrl, path, name, contentType);
                        if (!TokenRefresher.IsSessionInvalid(responseText))
                        {
                            return responseText;
                        }

                        // The key just used becomes the baseline for
                        // TryReuseRotatedOrInFlightAsync below.
                        keyAtSend = currentKey;
                    }
                    else
                    {
                        // 等待 2s 后重试一次
                        AppLogger.Warning($"session_key invalid，2s 后重试业务接口: {dic.GetValueOrDefault("module")}");
                        await Task.Delay(2000);
                        // If the user logged out or was forced out during the two-second wait, the
                        // request is not replayed.
                        if (IsDeviceLoggedOut || App.GlobalVariable.UserInfo == null)
                        {
                            return responseText;
                        }

                        responseText = await ExecuteEncryptRequestAsync(dic, requestUrl, path, name, contentType);
                        if (!TokenRefresher.IsSessionInvalid(responseText))
                        {
                            return responseText;
                        }

                        // Reads the key again after the second rejection, since it may have
                        // rotated during the wait.
                        keyAtSend = SessionStore.GetCredentialSnapshot()?.SessionKey;
                    }

                    // session_key 失效不登出；可复用已轮换或进行中的刷新结果时再重放一次。
                    if (await TokenRefresher.TryReuseRotatedOrInFlightAsync(keyAtSend) == true)
                    {
                        // A third send happens only when the refresher reports true; false or null
                        // keep the previous rejected response.
                        responseText = await ExecuteEncryptRequestAsync(dic, requestUrl, path, name, contentType);
                    }

                    if (TokenRefresher.IsSessionInvalid(responseText))
                    {
                        AppLogger.Warning($"session_key invalid 恢复后仍失败，仅提示错误不登出: {dic.GetValueOrDefault("module")}");
                    }
                }

                // A session-key rejection is returned to the caller as ordinary response text; it
                // never triggers a logout here.
                return responseText;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and their message is returned in place of a response body,
                // so callers always receive a string.
                AppLogger.Exception(ex, $"ApiCertificateGetRequestAsync 发生异常，模块: {dic?.GetValueOrDefault("module")}");
                AppLogger.Error($"异常消息: {ex.Message}");
                if (ex.InnerException != null)
                {
                    AppLogger.Error($"内部异常: {ex.InnerException.Message}");
                }
                AppLogger.Error($"请求URL: {AppLogger.SafeUrl(requestUrl)}");
                return ex.Message;
            }
        }

        /// <summary>
        /// Fills in the common parameters, wraps them through JsonEncryptV2, posts them as form
        /// fields (multipart when a file is attached) with the client certificate, checks for
        /// forced logout, and queues response caching.
        /// </summary>
        private static async Task<string> ExecuteEncryptRequestAsync(
            Dictionary<string, object> dic,
            string? url,
            string? path,
            string name,
            string contentType)
        {
            // 先补全公共参数，再签名/加密/发送
            await Task.Run(() => ParamConfigure(dic));

            // The executing assembly's version is passed to the wrapper as the client version.
            var client_version = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}";
            // Wrap turns the filled dictionary into the key/value pairs that become the form
            // fields below; open_udid is required here.
            var body = JsonEncryptV2.Wrap(dic, client_version,
                App.GlobalVariable.Device.open_udid!);

            var request = new RestRequest()
            {
                Method = Method.Post,
            };
            request.AddHeader("User-Agent", App.GlobalVariable.UserAgent);

            bool hasPath = path != null;
            if (hasPath) request.AlwaysMultipartFormData = true;

            foreach (var kvp in body)
            {
                request.AddParameter(kvp.Key, kvp.Value);
            }

            if (hasPath)
            {
                // A file that cannot be read is skipped, and the request is still sent with only
                // the form fields.
                try
                {
                    var fileName = Path.GetFileName(path!);
                    request.AddFile(
                        name,
                        File.ReadAllBytes(path!),
                        fileName,
                        contentType);
                }
                catch { }
            }

            var optionsFactory = (bool useSystemProxy) => BuildCertificateClientOptions(url, useSystemProxy);
            // Calling the factory once up front loads the certificate and returns "Request
            // unavailable" when it is missing, before any retry work.
            if (optionsFactory(true) is null) return "Request unavailable";

            var response = await ExecuteWithNetworkRetryAsync(optionsFactory, request);

            string responseText;
            if (response.IsSuccessful)
            {
                responseText = response.Content ?? "";

                // 调试日志: 记录请求成功（URL 做脱敏）
                AppLogger.Debug($"接口调用成功: {dic.GetValueOrDefault("module")}, URL: {AppLogger.SafeUrl(url)}");

                // 检查设备是否被登出
                CheckDeviceLoggedOut(responseText);
                if (IsDeviceLoggedOut)
                {
                    return responseText;
                }
            }
            else
            {
                // On failure the transport error message is returned instead of the body; the body
                // is only logged in summary form.
                responseText = response.ErrorMessage ?? "";

                // 错误日志: 记录请求失败
                AppLogger.Error($"接口调用失败: {dic.GetValueOrDefault("module")}");
                AppLogger.Error($"错误信息: {response.ErrorMessage}");
                AppLogger.Error($"状态码: {response.StatusCode} ({(int)response.StatusCode})");
                AppLogger.Error($"响应内容: {AppLogger.ResponseSummary(response.Content)}");
                AppLogger.Error($"请求URL: {AppLogger.SafeUrl(url)}");
                if (response.ErrorException != null)
                {
                    AppLogger.Exception(response.ErrorException, "接口调用异常详情");

                    // 追最内层异常
                    var inner = response.ErrorException;
                    while (inner.InnerException != null) inner = inner.InnerException;
                    // The innermost exception is logged separately only when it differs from the
                    // outer one.
                    if (inner != response.ErrorException)
                        AppLogger.Error($"最内层异常: {inner.GetType().Name}: {inner.Message}");
                }
            }

            // Caching runs in the background and only for successful first-page results. For
            // example, page as int 1 or no page key is cached, while page 2 or the string "1" is
            // not, because Equals(1) compares against a boxed int.
            _ = Task.Run(() =>
            {
                if (response.IsSuccessful &&
                    (dic.GetValueOrDefault("page") == null ||
                     dic.GetValueOrDefault("page")?.Equals(1) == true))
                {
                    var module = $"{dic.GetValueOrDefault("module")}";
                    // 用户信息数据不缓存
                    if (module != "Userinfo")
                    {
                        // Every module except "Userinfo" is stored, with the response text and the
                        // local time of the call.
                        App.Context.InterfaceAdd(new EntityInterfaceItem
                        {
                            Module = $"{dic.GetValueOrDefault("module")}",
                            Request = responseText,
                            Created = DateTime.Now
                        });
                    }
                }
            });
            return responseText;
        }

        /// <summary>
        /// 明文请求
        /// </summary>
        /// <returns></returns>
        public static async Task<string> ApiPlainCertificateGetAsync(Dictionary<string, object> dic, string? url = null)
        {
            // Falls back to the api_ssl_screen_shot server URL when no URL is given.
            if (string.IsNullOrWhiteSpace(url))
            {
                url = App.GlobalVariable.ServerVariable.api_ssl_screen_shot;
            }
            try
            {
                var request = new RestRequest()
                {
                    Method = Method.Get,
                };
                request.AddHeader("User-Agent", App.GlobalVariable.UserAgent);

                // ParamConfigure adds the common keys to the caller's own dictionary, so they
                // become part of the query string below.
                await Task.Run(() => ParamConfigure(dic));

                // Arrays and lists are sent as JSON text, so a list of 1 and 2 becomes "[1,2]";
                // every other value is sent as its ToString form.
                foreach (var kvp in dic.ToList())
                {
                    string value = kvp.Value is Array || kvp.Value is System.Collections.IList
                        ? JsonConvert.SerializeObject(kvp.Value)
                        : $"{kvp.Value}";
                    request.AddParameter(kvp.Key, value, ParameterType.QueryString);
                }

                var optionsFactory = (bool useSystemProxy) => BuildCertificateClientOptions(url, useSystemProxy);
                if (optionsFactory(true) is null) return "Request unavailable";

                var response = await ExecuteWithNetworkRetryAsync(optionsFactory, request);

                if (response.IsSuccessful)
                {
                    var str = response.Content ?? "";
                    // The logout check runs for its side effect only; the body is returned either
                    // way.
                    CheckDeviceLoggedOut(str);
                    return str;
                }
                else
                {
                    AppLogger.Error($"明文证书接口调用失败: {dic.GetValueOrDefault("module")}, {response.ErrorMessage}");
                    return response.ErrorMessage ?? "";
                }
            }
            catch (Exception e)
            {
                AppLogger.Exception(e, $"ApiPlainCertificateGetAsync 异常，模块: {dic?.GetValueOrDefault("module")}");
                return e.Message;
            }
        }

        /// <summary>
        /// 构建带客户端证书的 RestClientOptions（所有连接类型共享）
        /// </summary>
        private static RestClientOptions? BuildCertificateClientOptions(string? url, bool useSystemProxy = true)
        {
            try
            {
                if (Certificate == null)
                {
                    // The certificate file is expected at PFX\client.pfx beside the executable.
                    var pfxPath = Path.Combine(new FileInfo(Forms.Application.ExecutablePath).Directory?.FullName ?? "",
                        "PFX", "client.pfx");
                    if (!File.Exists(pfxPath))
                    {
                        AppLogger.Error("客户端证书不存在: " + pfxPath);
                        // A missing file turns into a null result, which callers report as
                        // "Request unavailable".
                        return null;
                    }
                    // The private key is imported into the current user's key set and marked
                    // exportable.
                    Certificate = new X509Certificate2(
                        File.ReadAllBytes(pfxPath), "PFX_PASSWORD_PLACEHOLDER",
                        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                }

                // ConfigureMessageHandler ignores the handler RestSharp supplies and substitutes
                // one carrying the certificate, pinning and proxy choice.
                return new RestClientOptions(url)
                {
                    ConfigureMessageHandler = _ => CreateSocketsHandler(
                        url,
                        Certificate,
                        useSystemProxy)
                };
            }
            catch (Exception e)
            {
                // Any load or parse failure also yields null, and the next call tries to load the
                // certificate again because Certificate is still unset.
                AppLogger.Exception(e, "加载客户端证书失败，接口将返回 Request unavailable");
                return null;
            }
        }

        /// <summary>
        /// 内部方法：在后台线程构建带客户端证书的 RestClientOptions
        /// </summary>
        private static async Task<RestClientOptions?> GetCertificateClientOptionsAsync(string? url)
        {
            // Runs on a worker thread so the first certificate load, which reads a file, does not
            // block the caller's thread.
            return await Task.Run(() => BuildCertificateClientOptions(url)).ConfigureAwait(false);
        }

        internal static async Task<RestClient?> CreateCertificateRestClientAsync(string? url)
        {
            var options = await GetCertificateClientOptionsAsync(url);
            return options is null ? null : new RestClient(options);
        }

        /// <summary>
        /// 创建与 RestClient（加密业务接口）相同的 SocketsHttpHandler：注入 client.pfx 证书、
        /// 证书校验按目标 URI 主机。
        /// </summary>
        internal static async Task<HttpClient?> CreateCertificateHttpClientAsync(string? url)
        {
            // The options lookup is used only to make sure the certificate is loaded; the handler
            // is then built directly from Certificate using the default proxy behaviour.
            if (await GetCertificateClientOptionsAsync(url).ConfigureAwait(false) is null || Certificate is null) return null;
            return new HttpClient(CreateSocketsHandler(url, Certificate));
        }

        /// <summary>
        /// 创建不注入客户端证书、按目标 URI 主机做证书校验的 RestClient。
        /// </summary>
        internal static RestClient CreatePinnedRestClient(string url)
            => new(new RestClientOptions(url)
            {
                ConfigureMessageHandler = _ => CreateSocketsHandler(url, null),
            });

        /// <summary>
        /// 基于客户端证书的POST请求方法
        /// <param name="dic">业务参数字典，包含module(模块)和data(数据)</param>
        /// <param name="url">请求URL（可选）。如果为null或空，默认使用App.GlobalVariable.ServerVariable.api</param>
        /// <param name="path">可选的文件路径，用于上传文件</param>
        /// <param name="name">上传文件时的字段名，默认为"file"</param>
        /// <param name="contentType">上传文件的MIME类型，默认为"application/octet-stream"</param>
        /// </summary>
        public static async Task<string> ApiPostRequestAsync(Dictionary<string, object> dic, string? url = null,
            string? path = null, string name = "file", string contentType = "application/octet-stream")
        {

            // Falls back to the general api server URL.
            if (string.IsNullOrWhiteSpace(url))
            {
                url = App.GlobalVariable.ServerVariable.api;
            }

            // Unlike the encrypted path, the whole filled dictionary is serialized to JSON and
            // boxed with a fixed key, then sent as the single "data" field alongside appid 27.
            // This step sits outside the try, so a failure in it reaches the caller as an
            // exception.
            var str1 = JsonEncryption.BoxEncryption(
              await Task.Run(() => JsonConvert.SerializeObject(ParamConfigure(dic))),
              "ENCRYPTION_KEY_PLACEHOLDER");

            try
            {
                var request = new RestRequest()
                {
                    Method = Method.Post,
                };
                request.AddParameter("data", str1, true);
                request.AddParameter<int>("appid", 27);
                if (path != null)
                {
                    // Attaches the file by path; a failure here drops the attachment and the post
                    // still proceeds.
                    try { request.AddFile(name, path, contentType); } catch { }
                }

                // No client certificate is offered on this path, but pinned hosts are still
                // checked.
                var response = await ExecuteWithNetworkRetryAsync(useSystemProxy =>
                    new RestClientOptions(url)
                    {
                        ConfigureMessageHandler = _ => CreateSocketsHandler(url, null, useSystemProxy)
                    }, request);

                string responseText = string.Empty;
                if (response.IsSuccessful)
                {
                    responseText = response.Content ?? "";

                    // 调试日志: 记录请求成功
                    AppLogger.Debug($"接口调用成功: {dic.GetValueOrDefault("module")}, URL: {AppLogger.SafeUrl(url)}");

                    // 检查设备是否被登出
                    CheckDeviceLoggedOut(responseText);
                    if (IsDeviceLoggedOut)
                    {
                        return responseText;
                    }

                    // Caching here happens inline and includes every module, with the same
                    // first-page rule as the encrypted path.
                    if (dic.GetValueOrDefault("page") == null ||
                        dic.GetValueOrDefault("page")?.Equals(1) == true)
                    {
                        App.Context.InterfaceAdd(new EntityInterfaceItem
                        {
                            Module = $"{dic.GetValueOrDefault("module")}",
                                Request = responseText,
                            Created = DateTime.Now
                        });
                    }
                }
                else
                {
                    responseText = response.ErrorMessage ?? "";

                    // 错误日志: 记录请求失败
                    AppLogger.Error($"接口调用失败: {dic.GetValueOrDefault("module")}");
                    AppLogger.Error($"错误信息: {response.ErrorMessage}");
                    AppLogger.Error($"状态码: {response.StatusCode} ({(int)response.StatusCode})");
                    AppLogger.Error($"响应内容: {AppLogger.ResponseSummary(response.Content)}");
                    AppLogger.Error($"请求URL: {AppLogger.SafeUrl(url)}");
                    if (response.ErrorException != null)
                    {
                        AppLogger.Exception(response.ErrorException, "接口调用异常详情");
                    }
                }

                return responseText;
            }
            catch (Exception e)
            {
                AppLogger.Exception(e, $"ApiPostRequestAsync 发生异常，模块: {dic?.GetValueOrDefault("module")}");
                AppLogger.Error($"异常消息: {e.Message}");
                if (e.InnerException != null)
                {
                    AppLogger.Error($"内部异常: {e.InnerException.Message}");
                }
                AppLogger.Error($"请求URL: {AppLogger.SafeUrl(url)}");
                return e.Message;
            }
        }

        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url">地址</param>
        /// <returns></returns>
        public static async Task<string> ApiGetRequestAsync(string url)
        {
            try
            {
                // A bare GET with no parameters, no client certificate and the same retry and
                // pinning rules.
                var response = await ExecuteWithNetworkRetryAsync(useSystemProxy =>
                    new RestClientOptions(url)
                    {
                        ConfigureMessageHandler = _ => CreateSocketsHandler(url, null, useSystemProxy)
                    }, new RestRequest());

                if (response.IsSuccessful)
                {
                    var str = response.Content ?? "";

                    // 调试日志: 记录请求成功（URL 做脱敏）
                    AppLogger.Debug($"ApiGetRequestAsync 调用成功，URL: {AppLogger.SafeUrl(url)}");

                    // 检查设备是否被登出
                    CheckDeviceLoggedOut(str);
                    if (IsDeviceLoggedOut)
                    {
                        return str;
                    }
                    return str;
                }
                else
                {
                    var str = response.ErrorMessage ?? "";

                    // 错误日志: 记录请求失败
                    AppLogger.Error($"ApiGetRequestAsync 调用失败，URL: {AppLogger.SafeUrl(url)}");
                    AppLogger.Error($"错误信息: {response.ErrorMessage}");
                    AppLogger.Error($"状态码: {response.StatusCode} ({(int)response.StatusCode})");
                    AppLogger.Error($"响应内容: {AppLogger.ResponseSummary(response.Content)}");
                    if (response.ErrorException != null)
                    {
                        AppLogger.Exception(response.ErrorException, "ApiGetRequestAsync 接口调用异常详情");
                    }

                    return str;
                }
            }
            catch (Exception e)
            {
                AppLogger.Exception(e, $"ApiGetRequestAsync 发生异常，URL: {AppLogger.SafeUrl(url)}");
                AppLogger.Error($"异常消息: {e.Message}");
                if (e.InnerException != null)
                {
                    AppLogger.Error($"内部异常: {e.InnerException.Message}");
                }
                return e.Message;
            }

        }

        /// <summary>
        /// 参数配置
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public static Dictionary<string, object> ParamConfigure(Dictionary<string, object> dic)
        {
            // Adds a key only when it is absent, so any value the caller already set always wins;
            // with a null dictionary nothing is added and null is returned.
            void DicInsert(string key, object value)
            {
                try
                {
                    if (dic != null && !dic.ContainsKey(key))
                    {
                        dic.Add(key, value);
                    }
                }
                catch { }
            }

            // The language comes from the selected country entry; an out-of-range CountryIndex
            // throws here, before any key is added.
            var locale = App.GlobalVariable.SettingConstant.Country[App.GlobalVariable.SettingConstant.CountryIndex].Value;
            DicInsert("lang", locale);
            DicInsert("childmode", "0");
            DicInsert("channel", "website");
            DicInsert("appid", "com.dalrotia.windows");
            DicInsert("platform", App.GlobalVariable.Device.platform);
            DicInsert("open_udid", App.GlobalVariable.Device.open_udid);
            DicInsert("device_name", App.GlobalVariable.Device.device_name);
            DicInsert("device_model", App.GlobalVariable.Device.device_model);
            DicInsert("platform_version", App.GlobalVariable.Device.platform_version);
            // The app version comes from the executing assembly. For expired_date, a Unix time of
            // 1,000,000 gives 1,043,200.
            DicInsert("app_version", $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            // expired_date：当前 Unix 时间 + 12 小时
            DicInsert("expired_date", (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 12 * 3600);
            // uid is added only for a logged-in user with a non-blank uid_v2.
            if (App.GlobalVariable.UserInfo != null &&
                !string.IsNullOrWhiteSpace(App.GlobalVariable.UserInfo.uid_v2))
            {
                DicInsert("uid", App.GlobalVariable.UserInfo.uid_v2);
            }
            return dic;
        }

        /// <summary>
        /// Parses a response into codeMsg and returns the typed payload, or default when the code
        /// is not 1 or the payload does not have type T.
        /// </summary>
        public static T? Analyze<T>(this string strJson, out CodeMsgModel codeMsg, string name = "")
        {
            // A response that deserializes to null becomes code -1 with the raw text as msg, so
            // error strings returned by the request methods still give a usable model.
            codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(strJson)
                ?? new CodeMsgModel { code = -1, msg = strJson };
            // Only failure codes are checked, so -10001 or -10022 here can trigger the forced
            // logout.
            if (codeMsg.code != 1)
            {
                HandleForcedLogoutIfNeeded(codeMsg);
            }

            if (codeMsg.code == 1)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Without a name, the whole data value is turned back into text and
                    // deserialized into T.
                    codeMsg.data = JsonOperation.DeserializeObject<T>($"{codeMsg.data}");
                }
                else if (codeMsg.data is JObject jObject)
                {
                    // With a name, only that field of an object payload is used. A missing field,
                    // or a payload that is not an object, leaves data as it is for the type check
                    // below.
                    var token = jObject.GetValue(name);
                    if (token != null)
                    {
                        if (token is JValue jValue)
                        {
                            // A primitive field keeps the raw value Json.NET stored, which for a
                            // JSON integer is a long, so asking for int here ends in default.
                            codeMsg.data = jValue.Value;
                        }
                        else
                        {
                            codeMsg.data = JsonOperation.DeserializeObject<T>($"{token}");
                        }
                    }
                }
            }
            // The final type test decides the result; any mismatch, including a null payload,
            // returns default while codeMsg still carries the parsed code and message.
            if (codeMsg.data is T t)
            {
                return t;
            }

            return default;
        }
    }
}
