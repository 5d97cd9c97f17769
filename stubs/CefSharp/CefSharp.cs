// Stand-in for CefSharp (the Chromium browser engine for .NET), the API of its 57-71 releases:
// the types and members the program calls. It loads nothing and renders nothing: a load of a page
// completes at once with an empty page, and scripts return empty responses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

        IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        void Load(string url);
    }

    /// <summary>
    /// The browser's navigation and script calls. Navigation has no history here, and scripts
    /// run nowhere.
    /// </summary>
    public static class WebBrowserExtensions
    {
        public static void Back(this IWebBrowser browser)
        {
        }

        public static void Forward(this IWebBrowser browser)
        {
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
            browser.Load(url);
            return true;
        }

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            return Task.FromResult(new JavascriptResponse());
        }
    }

    /// <summary>
    /// The result of a script: always empty here.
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
