using CefSharp;
using CefSharp.OffScreen;
using System;

namespace Paprika.Windows.Utils
{
    /// <summary>
    /// A single shared offscreen browser used only for printing. It is created on the first access
    /// of Shared.
    /// </summary>
    public class Printer
    {
        // Shared.Value lazily initialized the first time we use it
        private static readonly Lazy<Printer> _Shared = new Lazy<Printer>(() => new Printer());
        public static Printer Shared
        {
            get { return _Shared.Value; }
        }

        private ChromiumWebBrowser WebView;
        private Random Random = new Random();

        private string Html;
        // Guards Html, as BrowserInitialized runs on the browser's thread.
        private readonly object HtmlLock = new object();

        private Printer()
        {            
            var settings = new BrowserSettings()
            {
                DefaultEncoding = "utf-8"
            };
            WebView = new ChromiumWebBrowser("", settings);
            WebView.FrameLoadEnd += FrameLoadEnd;
            WebView.BrowserInitialized += BrowserInitialized;
        }

        private void BrowserInitialized(object sender, EventArgs e)
        {
            lock (HtmlLock)
            {
                if (Html != null)
                {
                    // Pending html is loaded once the browser is ready and then cleared, so it
                    // loads only once.
                    WebView.LoadHtml(Html, "http://paprika/print?" + Random.Next().ToString()); //the string at the end prevents caching
                    Html = null;
                }
            }
        }

        private void FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Printing starts from the load-end event of the main frame, so a page with frames
            // prints once.
            if (e.Frame.IsMain) WebView.Print();
        }

        /// <summary>
        /// Until the browser is initialized only the latest html is kept. An earlier pending page
        /// is replaced and never printed.
        /// </summary>
        public void PrintHtml(string html)
        {
            lock (HtmlLock)
            {
                if (WebView.IsBrowserInitialized)
                {
                    WebView.LoadHtml(html, "http://paprika/print?" + Random.Next().ToString()); //the string at the end prevents caching
                }
                else {
                    Html = html;
                }
            }
        }
    }
}
