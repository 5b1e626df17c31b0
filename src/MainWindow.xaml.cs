/*
 * Hosts a CefSharp browser in a WPF window and acts as that browser's life-span handler.
 * OpenNewBrowserWithUrl shows the window as a modal dialog on its own STA thread and returns the
 * address the browser ended on. DoClose closes that dialog when the page closes the browser.
 */
using CefSharp;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DS_Defender_VPN
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ILifeSpanHandler
    {
        /// <summary>
        /// Set to true only around ShowDialog in OpenNewBrowserWithUrl. DoClose sets DialogResult
        /// only while this is true, because WPF allows DialogResult only on a window shown as a
        /// dialog.
        /// </summary>
        bool waitingForResult = false;

        public MainWindow(string url = "http://localhost:8000/html/")
        {
            InitializeComponent();

            CefSharp.BrowserSettings browserSettings = new CefSharp.BrowserSettings();
            browserSettings.BackgroundColor = 0xFF121212;
            webBrowser.BrowserSettings = browserSettings;
            webBrowser.LifeSpanHandler = this;
            webBrowser.Address = url;
        }

        public static Task<string> OpenNewBrowserWithUrl(string url)
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            // WPF windows need an STA thread, so the dialog gets a new thread instead of the
            // caller's.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                MainWindow mainWindow = new MainWindow(url);
                mainWindow.waitingForResult = true;
                mainWindow.ShowDialog();
                mainWindow.waitingForResult = false;
                // The result is the browser's Address when the dialog closed, which can differ
                // from the url passed in if the page navigated.
                tcs.TrySetResult(mainWindow.webBrowser.Address);
            }));

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The caller blocks here until the dialog closes, so the returned task is already
            // complete when it is handed back.
            thread.Join();

            return tcs.Task;
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (waitingForResult)
            {
                // Goes through the window's Dispatcher because WPF window properties may only be
                // set on the window's own thread. Setting DialogResult closes the dialog and lets
                // ShowDialog return.
                this.Dispatcher.Invoke(() =>
                {
                    this.DialogResult = true;
                });
            }
            return true;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            // Returning false with no new browser lets CEF handle the popup its default way,
            // rather than hosting it in a new WPF control.
            return false;
        }
    }
}
