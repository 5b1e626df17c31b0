// Stand-in for the CefSharp.Wpf package, which is not served here: a browser engine is not rebuilt.
// It holds only what the program uses; the control shows no page. On Windows the real CefSharp.Wpf package takes its place.
using System.Windows.Controls;

namespace CefSharp
{
    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IFrame { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }

    public interface IBrowserSettings
    {
        uint BackgroundColor { get; set; }
    }

    public class BrowserSettings : IBrowserSettings
    {
        public uint BackgroundColor { get; set; }
    }

    public enum WindowOpenDisposition { }

    public interface ILifeSpanHandler
    {
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public IBrowserSettings BrowserSettings { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public string Address { get; set; }
    }
}
