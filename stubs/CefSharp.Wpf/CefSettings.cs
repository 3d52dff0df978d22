// Stand-in for CefSharp.Wpf's CefSettings (package not served): holds the settings App sets; no
// engine reads them.
namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
        public bool IgnoreCertificateErrors { get; set; }

        public bool WindowlessRenderingEnabled { get; set; }

        public string Locale { get; set; } = string.Empty;

        public string UserAgent { get; set; } = string.Empty;

        public bool PersistSessionCookies { get; set; }

        public Dictionary<string, string> CefCommandLineArgs { get; } = new();

        public void SetOffScreenRenderingBestPerformanceArgs()
        {
        }
    }
}
