// Stand-in for CefSharp.Wpf (the Chromium browser as a WPF control), the API of its 57-71
// releases: a control that XAML and panels can hold. It holds the page it loads or is given and
// renders nothing.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>
    /// The engine's settings for a WPF program.
    /// </summary>
    public class CefSettings : CefSharp.CefSettings
    {
    }

    /// <summary>
    /// The browser control. Its browser is ready as soon as it exists. Setting
    /// <see cref="Address"/> (or <see cref="Load"/>) raises FrameLoadStart for the main frame,
    /// fetches the page, and raises FrameLoadEnd from the fetching thread once it is held.
    /// </summary>
    public class ChromiumWebBrowser : Control, IPageBrowser
    {
        private string address;
        private string html = "";

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public BrowserSettings BrowserSettings { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public bool IsBrowserInitialized { get { return true; } }

        public bool IsLoading { get { return false; } }

        public bool CanGoBack { get { return false; } }

        public bool CanGoForward { get { return false; } }

        /// <summary>
        /// The title of the page held.
        /// </summary>
        public string Title { get { return PageLoader.Title(html); } }

        public string Address
        {
            get { return address; }
            set
            {
                address = value;
                FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(MainFrame.Instance, value));
                PageLoader.Load(this, value);
            }
        }

        string IPageBrowser.Html { get { return html; } }

        void IPageBrowser.ShowPage(string address, string html)
        {
            this.address = address;
            this.html = html;
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(MainFrame.Instance));
        }

        public void Load(string url)
        {
            Address = url;
        }

        /// <summary>
        /// Binds obj to page script as window[name]; no script runs here to call it.
        /// </summary>
        public void RegisterJsObject(string name, object obj)
        {
        }
    }
}
