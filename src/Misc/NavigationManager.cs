/*
 * Routes navigation requests to the application's main window through one lazily created shared
 * instance. Each method forwards to a MainWindow call, such as changing the section or showing a
 * settings view.
 */
using Paprika.Views;

namespace Paprika.Misc
{
    public class NavigationManager
    {
        /// <summary>
        /// Created on the first read of SharedManager and reused after that.
        /// </summary>
        private static NavigationManager _instance;
        private App _app;
        private MainWindow _mainWindow;
        public static NavigationManager SharedManager
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NavigationManager();
                }
                return _instance;
            }
        }

        public NavigationManager()
        {
            _app = App.CurrentApp;
            // Captured once when the instance is built, so it stays bound to the main window that
            // existed at that moment.
            _mainWindow = _app.MainWindow as MainWindow;
        }

        public void NavigateToSection(Section section) 
        {
            _mainWindow.ChangeSection(section);
        }

        public void NavigateToBrowser(string url = null)
        {
            // The section is switched first so that CurrentView is the browser view by the time
            // LoadUrl is called on it.
            NavigateToSection(Section.Browser);
            if (url != null)
            {
                (_mainWindow.CurrentView as BrowserView).LoadUrl(url);
            }
        }

        public void NavigateToSyncSettings()
        {
            _mainWindow.ShowSyncSettings();
        }

        public void NavigateToEmailSettings()
        {
            _mainWindow.ShowEmailSettings();
        }
    }
}
