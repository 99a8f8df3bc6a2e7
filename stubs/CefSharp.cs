// Stand-in for CefSharp (the Chromium browser engine for WPF), which is not served here: a browser
// engine is not rebuilt, so these are plain types with just the members that MainWindow names.
namespace CefSharp
{
    public class CefSettings
    {
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }
    }

    public enum CefState
    {
        Default,
        Enabled,
        Disabled
    }

    public class BrowserSettings
    {
        public CefState FileAccessFromFileUrls { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState WebSecurity { get; set; }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser
    {
        public string Address { get; set; }
        public BrowserSettings BrowserSettings { get; set; }
    }
}
