// Stand-in for CefSharp (the Chromium browser engine for .NET), the API of its 57-71 releases:
// the types and members the program calls. It keeps the page it is given, the HTML handed to
// LoadHtml or the page Load fetches over HTTP(S), and answers document.documentElement.outerHTML
// with it; it runs no script and renders nothing, so any other script gets an empty string and
// the page's laid-out height is 0.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>
    /// The engine's global start and end.
    /// </summary>
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return new CookieManager();
        }
    }

    /// <summary>
    /// Global switches that must be set before <see cref="Cef.Initialize"/>.
    /// </summary>
    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    /// <summary>
    /// The engine's settings: cache, log and command-line switches.
    /// </summary>
    public class CefSettings
    {
        public string CachePath { get; set; }

        public string LogFile { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public enum LogSeverity { Error }

    /// <summary>
    /// The settings of one browser.
    /// </summary>
    public class BrowserSettings : IBrowserSettings
    {
        public CefState Plugins { get; set; }

        public string DefaultEncoding { get; set; }
    }

    public interface IBrowserSettings
    {
    }

    public enum CefState { Enabled, Disabled }

    public interface ICookieManager
    {
        bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null);
    }

    public interface ICompletionCallback
    {
    }

    /// <summary>
    /// Keeps no cookies: there is nothing to store.
    /// </summary>
    internal class CookieManager : ICookieManager
    {
        public bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null)
        {
            return true;
        }
    }

    /// <summary>
    /// What the WPF and off-screen browsers have in common.
    /// </summary>
    public interface IWebBrowser
    {
        string Address { get; }

        void Load(string url);
    }

    /// <summary>
    /// A browser that holds a page: its HTML, and the address it came from.
    /// </summary>
    internal interface IPageBrowser : IWebBrowser
    {
        string Html { get; }

        /// <summary>
        /// Holds html as the page at address and raises the browser's load events.
        /// </summary>
        void ShowPage(string address, string html);
    }

    /// <summary>
    /// Fetches the pages the browsers load.
    /// </summary>
    internal static class PageLoader
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Fetches the page at url and shows it in the browser, unless the browser has moved on
        /// to another address meanwhile. A failed fetch shows an empty page.
        /// </summary>
        public static async void Load(IPageBrowser browser, string url)
        {
            var html = "";
            try
            {
                html = await client.GetStringAsync(url).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            if (browser.Address == url) browser.ShowPage(url, html);
        }

        /// <summary>
        /// The text of the page's title element, or null.
        /// </summary>
        public static string Title(string html)
        {
            var match = Regex.Match(html ?? "", "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : null;
        }
    }

    /// <summary>
    /// The browser's navigation and script calls. Back and Forward move in the WPF browser's
    /// history, and scripts run nowhere: only the page's HTML and its height, 0 as nothing is laid
    /// out, are known.
    /// </summary>
    public static class WebBrowserExtensions
    {
        public static void Back(this IWebBrowser browser)
        {
            ((Wpf.ChromiumWebBrowser)browser).Go(-1);
        }

        public static void Forward(this IWebBrowser browser)
        {
            ((Wpf.ChromiumWebBrowser)browser).Go(1);
        }

        public static void Stop(this IWebBrowser browser)
        {
        }

        public static void Reload(this IWebBrowser browser)
        {
            browser.Load(browser.Address);
        }

        public static void Print(this IWebBrowser browser)
        {
        }

        public static bool LoadHtml(this IWebBrowser browser, string html, string url)
        {
            ((IPageBrowser)browser).ShowPage(url, html);
            return true;
        }

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            object result = "";
            if (script == "document.documentElement.outerHTML") result = ((IPageBrowser)browser).Html;
            else if (script == "document.body.scrollHeight") result = 0;
            return Task.FromResult(new JavascriptResponse { Result = result });
        }
    }

    /// <summary>
    /// The result of a script.
    /// </summary>
    public class JavascriptResponse
    {
        public object Result { get; set; }
    }

    public interface IResourceHandlerFactory
    {
    }

    public class DefaultResourceHandlerFactory : IResourceHandlerFactory
    {
        public ConcurrentDictionary<string, object> Handlers { get; } = new ConcurrentDictionary<string, object>();
    }

    public interface IBrowser
    {
        bool IsPopup { get; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    /// <summary>
    /// The main frame, the only one a page of nothing has.
    /// </summary>
    internal class MainFrame : IFrame
    {
        public static readonly MainFrame Instance = new MainFrame();

        public bool IsMain { get { return true; } }
    }

    public interface IContextMenuParams
    {
        bool HasImageContents { get; }

        string SourceUrl { get; }

        string SelectionText { get; }
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IRunContextMenuCallback
    {
    }

    public interface IPopupFeatures
    {
    }

    public interface IWindowInfo
    {
        int X { get; }

        int Y { get; }

        int Width { get; }

        int Height { get; }
    }

    public enum WindowOpenDisposition { }

    public enum CefMenuCommand { }

    [Flags]
    public enum CefEventFlags { }

    public enum CefErrorCode { Aborted = -3 }

    /// <summary>
    /// Opens pop-up windows and closes browsers.
    /// </summary>
    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);

        bool DoClose(IWebBrowser browserControl, IBrowser browser);

        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);

        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    /// <summary>
    /// Builds and runs the page's context menu.
    /// </summary>
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);

        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);

        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);

        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IFrame frame, string url)
        {
            Frame = frame;
            Url = url;
        }

        public IFrame Frame { get; private set; }

        public string Url { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public CefErrorCode ErrorCode { get; private set; }

        public string ErrorText { get; private set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; private set; }
    }
}
