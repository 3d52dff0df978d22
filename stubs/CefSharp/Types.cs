// Stand-in for CefSharp's Cef, settings base, cookie and event-argument types (package not
// served): no browser engine is started, cookies are kept in memory.
namespace CefSharp
{
    public abstract class CefSettingsBase
    {
    }

    public static class Cef
    {
        /// <summary>
        /// There is no engine to start: returns false.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            return false;
        }
    }

    public class Cookie
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public DateTime? Expires { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    /// <summary>
    /// One cookie store for every browser, as the engine keeps one per process.
    /// </summary>
    internal sealed class MemoryCookieManager : ICookieManager
    {
        public static readonly MemoryCookieManager Global = new();

        private readonly Dictionary<(string Url, string Name), Cookie> _cookies = new();

        public bool SetCookie(string url, Cookie cookie)
        {
            lock (_cookies)
            {
                _cookies[(url, cookie.Name)] = cookie;
            }
            return true;
        }
    }
}
