// Stand-in for CefSharp.Wpf (the Chromium browser as a WPF control), the API of its 57-71
// releases: a control that XAML and panels can hold. It holds the page it loads or is given and
// the addresses it has loaded, and renders nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    /// fetches the page, and raises FrameLoadEnd from the fetching thread once it is held. The
    /// addresses set are its history, which Back and Forward load again the same way;
    /// CanGoBack and CanGoForward raise PropertyChanged when they may have changed.
    /// </summary>
    public class ChromiumWebBrowser : Control, IPageBrowser, INotifyPropertyChanged
    {
        private string address;
        private string html = "";

        // The addresses loaded, oldest first, and the index of the one shown.
        private readonly List<string> history = new List<string>();
        private int current = -1;

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event PropertyChangedEventHandler PropertyChanged;

        public BrowserSettings BrowserSettings { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public bool IsBrowserInitialized { get { return true; } }

        public bool IsLoading { get { return false; } }

        public bool CanGoBack { get { return current > 0; } }

        public bool CanGoForward { get { return current < history.Count - 1; } }

        /// <summary>
        /// The title of the page held.
        /// </summary>
        public string Title { get { return PageLoader.Title(html); } }

        public string Address
        {
            get { return address; }
            set
            {
                // A new address drops the ones ahead of the one shown; the one shown again (as
                // Reload loads it) keeps them.
                if (current < 0 || history[current] != value)
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(value);
                    current++;
                }
                Navigate(current);
            }
        }

        /// <summary>
        /// Loads the address step places away in the history (-1 back, 1 forward), if there is one.
        /// </summary>
        internal void Go(int step)
        {
            int index = current + step;
            if (index >= 0 && index < history.Count) Navigate(index);
        }

        /// <summary>
        /// Shows the history's address at index: tells the bindings of CanGoBack and CanGoForward,
        /// raises FrameLoadStart and fetches the page. Runs on the control's thread, as the
        /// address is set there.
        /// </summary>
        private void Navigate(int index)
        {
            current = index;
            address = history[index];
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanGoBack)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanGoForward)));
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(MainFrame.Instance, address));
            PageLoader.Load(this, address);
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
