// Stand-in for CefSharp.OffScreen (the Chromium browser without a window), the API of its 57-71
// releases. It loads nothing and prints nothing: a load completes at once with an empty page.
using System;

namespace CefSharp.OffScreen
{
    /// <summary>
    /// The window-less browser. Its browser is ready as soon as it exists, and
    /// <see cref="Load"/> raises FrameLoadEnd for the main frame at once.
    /// </summary>
    public class ChromiumWebBrowser : IWebBrowser
    {
        public event EventHandler BrowserInitialized;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public ChromiumWebBrowser(string address, BrowserSettings browserSettings)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public bool IsBrowserInitialized { get { return true; } }

        public void Load(string url)
        {
            Address = url;
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(MainFrame.Instance));
        }
    }
}
