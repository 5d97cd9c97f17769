// Stand-in for CefSharp.OffScreen (the Chromium browser without a window), the API of its 57-71
// releases. It holds the page it loads or is given and prints nothing.
using System;

namespace CefSharp.OffScreen
{
    /// <summary>
    /// The window-less browser. Its browser is ready as soon as it exists, and
    /// <see cref="Load"/> fetches the page and raises FrameLoadEnd for the main frame once it is
    /// held.
    /// </summary>
    public class ChromiumWebBrowser : IPageBrowser
    {
        private string html = "";

        public event EventHandler BrowserInitialized;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public ChromiumWebBrowser(string address, BrowserSettings browserSettings)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public bool IsBrowserInitialized { get { return true; } }

        public void Load(string url)
        {
            Address = url;
            PageLoader.Load(this, url);
        }

        string IPageBrowser.Html { get { return html; } }

        void IPageBrowser.ShowPage(string address, string html)
        {
            Address = address;
            this.html = html;
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(MainFrame.Instance));
        }
    }
}
