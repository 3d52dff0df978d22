// Stand-in for CefSharp's Cef, settings base, cookie and event-argument types (package not
// served): no browser engine is started and no cookie is kept.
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
    /// With no engine, nothing reads cookies: a cookie is accepted and dropped.
    /// </summary>
    internal sealed class CookieManager : ICookieManager
    {
        public static readonly CookieManager Global = new();

        public bool SetCookie(string url, Cookie cookie)
        {
            return true;
        }
    }
}
