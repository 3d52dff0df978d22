/*
 * Chooses between the Windows system proxy and a direct connection for the process-wide WebRequest
 * and HttpClient defaults and for new SocketsHttpHandler instances, and redoes that choice when
 * the network changes. Initialize applies the choice once and subscribes to NetworkChange events.
 * Each accepted event clears a direct-connection preference if the registry proxy is on, reapplies
 * the defaults and increments NetworkGeneration. MarkProxyUnusable sets that preference after a
 * proxy failure, and RefreshSystemProxy, CreateSocketsHttpHandler and GetSystemProxy all read it.
 * The error classifiers match keywords in message text, so callers can decide whether to retry or
 * give up on the proxy.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Keeps proxy / DNS topology in sync when the machine changes network.
    /// </summary>
    public static class NetworkConnectivityHelper
    {
        /// <summary>
        /// Counter exposed through NetworkGeneration and written only by BumpGeneration.
        /// </summary>
        private static int _networkGeneration;
        /// <summary>
        /// Last ProxyEnable result seen by RefreshSystemProxy, stored as 1 or 0; it stays -1 until
        /// the first refresh.
        /// </summary>
        private static int _lastProxyEnable = -1;
        /// <summary>
        /// Set to 1 by MarkProxyUnusable and 0 otherwise; it is an int so Interlocked and Volatile
        /// can act on it, and only a network change with the registry proxy on resets it.
        /// </summary>
        private static int _preferDirect;
        /// <summary>
        /// Environment.TickCount64 value of the last network event that was acted on, used to drop
        /// bursts of events.
        /// </summary>
        private static long _lastChangeTicks;

        /// <summary>
        /// Optional sink for status messages; WriteLog swallows any exception it throws.
        /// </summary>
        public static Action<string>? Log { get; set; }

        /// <summary>Monotonic generation incremented after each real network transition.</summary>
        public static int NetworkGeneration => Volatile.Read(ref _networkGeneration);

        /// <summary>True after a transfer fell back from an unusable system proxy to direct.</summary>
        public static bool PreferDirectConnection => Volatile.Read(ref _preferDirect) != 0;

        /// <summary>
        /// Applies the proxy choice before subscribing, so the defaults are set even if no network
        /// event ever fires; later calls return at once.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized)
                return;

            _initialized = true;
            RefreshSystemProxy();
            // Both events share one handler, so if both fire within 3 seconds only the first one
            // is acted on.
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        }

        private static readonly object Gate = new object();
        private static bool _initialized;

        private static void OnNetworkChanged(object? sender, EventArgs e)
        {
            var now = Environment.TickCount64;
            lock (Gate)
            {
                // Example: with events at tick counts 10000 and 11500, the second gives 1500 <
                // 3000 and is dropped, while one at 13500 passes; only the check and the stamp run
                // under the lock.
                if (now - _lastChangeTicks < 3000)
                    return;
                _lastChangeTicks = now;
            }

            // When a system proxy is on again after a network change, the earlier choice to go
            // direct is cleared before the refresh, so this refresh already uses the new proxy.
            if (IsInternetExplorerProxyEnabled())
            {
                Interlocked.Exchange(ref _preferDirect, 0);
            }

            RefreshSystemProxy();

            // The generation is bumped after the refresh, so anyone reacting to the new generation
            // sees the updated defaults.
            BumpGeneration();
            try
            {
                // Sets ServicePointManager's DNS cache lifetime to zero milliseconds; the try
                // block keeps an exception here from stopping the log line.
                ServicePointManager.DnsRefreshTimeout = 0;
            }
            catch
            {
            }

            WriteLog($"Network topology changed (generation={NetworkGeneration})");
        }

        private static void BumpGeneration()
        {
            Volatile.Write(ref _networkGeneration, NetworkGeneration + 1);
        }

        public static void MarkProxyUnusable(string? detail = null)
        {
            // Exchange returns the old value, so only the 0-to-1 transition logs and bumps the
            // generation; repeated failures only reapply the direct defaults.
            if (Interlocked.Exchange(ref _preferDirect, 1) == 0)
            {
                WriteLog(string.IsNullOrWhiteSpace(detail)
                    ? "Prefer direct connection after proxy failure"
                    : $"Prefer direct connection after proxy failure: {detail}");
                RefreshSystemProxy();
                BumpGeneration();
            }
            else
            {
                RefreshSystemProxy();
            }
        }

        public static void RefreshSystemProxy()
        {
            try
            {
                var enabled = IsInternetExplorerProxyEnabled();
                Volatile.Write(ref _lastProxyEnable, enabled ? 1 : 0);

                // Direct is used when the registry reports no proxy or after MarkProxyUnusable;
                // both defaults get the same shared DirectWebProxy instance.
                if (!enabled || PreferDirectConnection)
                {
                    var direct = DirectWebProxy.Instance;
                    WebRequest.DefaultWebProxy = direct;
                    HttpClient.DefaultProxy = direct;
                    return;
                }

                // Otherwise the system proxy is used with the logged-on user's default
                // credentials; any exception leaves the previous defaults unchanged.
                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                WebRequest.DefaultWebProxy = proxy;
                HttpClient.DefaultProxy = proxy;
            }
            catch
            {
            }
        }

        public static bool IsInternetExplorerProxyEnabled()
        {
            try
            {
                // Reads ProxyEnable from the current user's Internet Settings key; a missing key
                // or value, a non-integer value, zero or any exception all give false.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
                var value = key?.GetValue("ProxyEnable");
                return value is int i && i != 0 || value is long l && l != 0;
            }
            catch
            {
                return false;
            }
        }

        public static SocketsHttpHandler CreateSocketsHttpHandler(bool useSystemProxy = true)
        {
            // The proxy decision is made once here, so a handler created before a network change
            // or a MarkProxyUnusable call keeps its UseProxy setting.
            var enableProxy = useSystemProxy
                              && !PreferDirectConnection
                              && IsInternetExplorerProxyEnabled();

            return new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
                ConnectTimeout = TimeSpan.FromSeconds(30),
                AutomaticDecompression = DecompressionMethods.All,
                UseProxy = enableProxy,
                Proxy = enableProxy ? GetSystemProxy() : null
            };
        }

        public static HttpClient CreateHttpClient(TimeSpan? timeout = null, bool useSystemProxy = true)
        {
            // The timeout defaults to 30 seconds when none is given.
            return new HttpClient(CreateSocketsHttpHandler(useSystemProxy))
            {
                Timeout = timeout ?? TimeSpan.FromSeconds(30)
            };
        }

        private static IWebProxy GetSystemProxy()
        {
            if (!IsInternetExplorerProxyEnabled() || PreferDirectConnection)
            {
                return DirectWebProxy.Instance;
            }

            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return proxy;
        }

        public static bool IsTransientNetworkError(string? message, Exception? exception = null)
        {
            // Text containing any of these keywords, in any case, counts as transient, and empty
            // text never does; the last two entries are Chinese-language phrases for a refused
            // connection and for failing to connect.
            var text = GetErrorMessage(message, exception);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("connection", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("connect", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("host", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("reset", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("积极拒绝", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("无法连接", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsProxyRelatedError(string? message, Exception? exception = null)
        {
            var text = GetErrorMessage(message, exception);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var mentionsProxy = text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                                || text.Contains("localhost", StringComparison.OrdinalIgnoreCase)
                                || text.Contains(":7890", StringComparison.OrdinalIgnoreCase)
                                || text.Contains(":1080", StringComparison.OrdinalIgnoreCase)
                                || text.Contains(":10809", StringComparison.OrdinalIgnoreCase)
                                || text.Contains(":7897", StringComparison.OrdinalIgnoreCase)
                                || text.Contains("proxy", StringComparison.OrdinalIgnoreCase);

            if (!mentionsProxy)
                return false;

            return text.Contains("积极拒绝", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("无法连接", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("proxy", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("localhost", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetErrorMessage(string? message, Exception? exception)
        {
            // A non-null message wins even when it is empty; otherwise the inner exception's
            // message is preferred over the outer one.
            return message
                   ?? exception?.InnerException?.Message
                   ?? exception?.Message
                   ?? string.Empty;
        }

        private static void WriteLog(string message)
        {
            try
            {
                Log?.Invoke(message);
            }
            catch
            {
            }
        }

        private sealed class DirectWebProxy : IWebProxy
        {
            public static readonly DirectWebProxy Instance = new();

            public ICredentials? Credentials { get; set; }

            /// <summary>
            /// Returns the destination itself and bypasses every host, so traffic routed through
            /// this proxy goes direct.
            /// </summary>
            public Uri GetProxy(Uri destination) => destination;

            public bool IsBypassed(Uri host) => true;
        }
    }
}
