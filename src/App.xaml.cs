/*
 * Runs the WPF desktop application's startup and shutdown sequence. Main lets only the first
 * instance build and run the App, and ApplicationStartup then works in a fixed order: it checks
 * the user config, upgrades settings, configures crash reporting and creates the sync, update and
 * UI persistence managers. It then records a launch file, migrates the database and shows the main
 * window. Showing the window depends on the browser engine initializing first, and later launches
 * reach the running instance through SignalExternalCommandLineArgs. On exit the browser engine is
 * shut down if it was ever initialized.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using Microsoft.Win32;
using Paprika.Data;
using Paprika.Migrations;
using Paprika.Misc;
using Paprika.Utils;
using Paprika.Views;
using Telerik.Windows.Input.Touch;
using Telerik.Windows.Automation.Peers;
using HockeyApp;
using wyDay.TurboActivate;
using Configuration = Paprika.Migrations.Configuration;

namespace Paprika
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Uses an "as" cast, so this is null whenever Application.Current is not an App.
        /// </summary>
        public static App CurrentApp { get { return Application.Current as App; } }
        public SyncManager SyncManager { get; set; }
        public UpdateManager UpdateManager { get; set; }
        public UIPersistenceManager UIPersistenceManager { get; set; }
        public string LaunchFile { get; set; }

        [STAThread]
        public static void Main()
        {
            // When this returns false, Main ends without creating an App, so a second launch never
            // runs the startup sequence.
            if (SingleInstance<App>.InitializeAsFirstInstance("com.garletro.paprika.windows"))
            {
                var application = new App();
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        /// <summary>
        /// Order matters: the config check runs before any settings are read, and the managers and
        /// launch file are set before ShowMainWindow uses them. As an async void handler, any
        /// exception not caught here would escape to the dispatcher, hence the two try blocks.
        /// </summary>
        private async void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // False only when the user cancelled the config repair, in which case Shutdown has
            // already been requested.
            if (!CheckSettingsAndFixIfNecessary())
            {
                return;
            }
            
            // Copy over previous version settings
            UpgradeSettings();

            // Set the TurboActivate version GUID
            TurboActivate.VersionGUID = "YOUR_TURBOACTIVATE_VERSION_GUID";

            // Initialize HockeyApp
            var hockeyAppEmail = !String.IsNullOrEmpty(Paprika.Properties.Settings.Default.AccountEmail) ? Paprika.Properties.Settings.Default.AccountEmail : null;
            HockeyClientWPF.Instance.Configure("YOUR_HOCKEYAPP_APP_ID", SystemUtil.AppVersion().ToString(3), 
                null, hockeyAppEmail);

            // Disable touch gestures
            TouchManager.IsTouchEnabled = false;

            // Disable WPF automation
            AutomationManager.AutomationMode = AutomationMode.Disabled;

            // Initialize Sync Manager
            SyncManager = new SyncManager();

            // Initialize Source Updater
            UpdateManager = new UpdateManager();

            // Initialize UI Persistence Manager
            UIPersistenceManager = new UIPersistenceManager();

            // Set the location of the read-only base ingredients db
            IngredientContext.Location = Path.Combine(SystemUtil.InstallDirectory(), "ingredients.db");

            // Get any launch file to open
            LaunchFile = GetLaunchFile(e);

            // A database failure reports the directory path and shuts down, and the return keeps
            // the main window from being created.
            try
            {
                // Initialize Database
                InitializeDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was an error initializing the database.\n\n({ex.Message})\n\nPath: {SystemUtil.DatabaseDirectory()}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown();
                return;
            }

            try
            {
                // Because the task is awaited, exceptions thrown after ShowMainWindow's own awaits
                // still land in this catch.
                await ShowMainWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was an error initializing the application.\n\n({ex.Message})", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown();
                return;
            }

        }

        private void InitializeDatabase()
        {
            //Create the Database folder if needed
            var databaseDir = SystemUtil.DatabaseDirectory();
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // start.
            Directory.CreateDirectory(databaseDir);

            //Update the AppDomains DataDirectory location to our target database directory
            AppDomain.CurrentDomain.SetData("DataDirectory", databaseDir);

            // Set the migrator configuration to utilize for migrating the database when needed
            System.Data.Entity.Database.SetInitializer(new System.Data.Entity.MigrateDatabaseToLatestVersion<PaprikaContext, Configuration>());
            // A null initializer means Entity Framework never creates or migrates the read-only
            // ingredients database.
            System.Data.Entity.Database.SetInitializer<IngredientContext>(null);
            
            Console.WriteLine("Initializing Database...");
            // Passing false runs the migration initializer only if it has not already run in this
            // app domain, so pending migrations are applied here before any window opens.
            PaprikaContext.MainContext.Database.Initialize(false);
        }

        /// <summary>
        /// Exceptions in this method reach the caller's try block through the returned task.
        /// </summary>
        private async Task ShowMainWindow()
        {
            // Initialize the browser engine
            if (!InitializeBrowser()) return;

            // Clear browser print header/footer
            ClearBrowserPrintHeaderAndFooter();

            // Skips creation if a main window already exists; the persistence manager gets its
            // reference before the window is shown.
            if (MainWindow == null)
            {
                // Create the main window
                MainWindow = new MainWindow();
                UIPersistenceManager.MainWindow = MainWindow;
                MainWindow.Show();
            }

            // The update check runs only once an install id has been stored in settings.
            if (!String.IsNullOrEmpty(Paprika.Properties.Settings.Default.InstallUid))
            {
                // Check for updates
                UpdateManager.CheckForUpdates(false);
            }

            // Syncronize the local database with the remote
            SyncManager.Initialize();

            // Send any crashes from HockeyApp
            try {
                // Crash-report failures are only logged, so statistics submission below still
                // runs.
                if (HockeyClientWPF.Instance.CrashesAvailable) {
                    await HockeyClientWPF.Instance.SendCrashesNowAsync();
                }
            } catch (Exception ex) {
                Console.WriteLine("Error submitting crash report: " + ex.Message);
            }

            // Asynchronously send up unsent statistics
            await StatisticsManager.SubmitStatisticsAsync(false);
        }

        /// <summary>
        /// Returns false after requesting Shutdown, which makes ShowMainWindow stop before creating
        /// any window.
        /// </summary>
        private bool InitializeBrowser()
        {
            string cacheDir = Path.Combine(SystemUtil.LocalDataDirectory(), "BrowserCache");
            // The cache folder must exist before the log size check and Cef.Initialize use it.
            if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);

            // Delete debug.log if it's larger than 10 MB
            string debugLogPath = Path.Combine(cacheDir, "debug.log");
            try
            {
                // The threshold is 10,000,000 bytes; any error, such as a locked file, is ignored
                // and the log is kept.
                if (File.Exists(debugLogPath) && new FileInfo(debugLogPath).Length > 10000000)
                {
                    File.Delete(debugLogPath);
                }
            }
            catch (Exception) { }

            // Enable legacy javascript binding
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;

            // Initialize CefSharp with persistent cache path
            var settings = new CefSharp.Wpf.CefSettings()
            {
                CachePath = cacheDir,
                LogFile = debugLogPath,
                LogSeverity = LogSeverity.Error,
            };

            // Disable GPU usage
            settings.CefCommandLineArgs.Add("disable-gpu-vsync", "1");
            // Together with the previous argument, this turns off GPU use in the embedded browser.
            settings.CefCommandLineArgs.Add("disable-gpu", "1");

            try
            {
                // Cef.Initialize has to succeed before any browser control exists, which is why
                // this runs before MainWindow is created. Cookies are then stored in the same
                // cache folder, with the false argument leaving session cookies unpersisted.
                Cef.Initialize(settings);
                Cef.GetGlobalCookieManager().SetStoragePath(cacheDir, false, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was an error initializing the browser.\n\n({ex.Message})", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown();
                return false;
            }

            return true;
        }

        public void ClearBrowserPrintHeaderAndFooter()
        {
            // Set print header and footer to empty in registry
            string subkey = "Software\\\\Microsoft\\\\Internet Explorer\\\\PageSetup";
            // Opens the per-user key for writing first and falls back to the machine-wide key.
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(subkey, true);
            if (rkey == null) {
                rkey = Registry.LocalMachine.OpenSubKey(subkey, true);
            }
            // If neither key could be opened, the header and footer settings are left as they are.
            if (rkey != null) {
                rkey.SetValue("header", "");
                rkey.SetValue("footer", "");
                rkey.Close();
            }
        }

        private string GetLaunchFile(StartupEventArgs e)
        {
            if ((e.Args != null) && (e.Args.Length > 0)) {
                return e.Args[0];
            } else {
                var info = AppDomain.CurrentDomain.SetupInformation.ActivationArguments;
                if ((info != null) && (info.ActivationData != null) && (info.ActivationData.Length > 0))
                {
                    try {
                        var activationUri = new Uri(info.ActivationData[0]);
                        return activationUri.LocalPath;
                    } catch {}
                }
            }
            return null;
        }

        /// <summary>
        /// Opening the configuration forces the user config to be parsed, so a corrupt file throws
        /// here rather than at a later settings read.
        /// </summary>
        private bool CheckSettingsAndFixIfNecessary()
        {
            try
            {
                var test = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).AppSettings;
            }
            catch (ConfigurationErrorsException ce)
            {
                // Only user.config errors are handled. Any other configuration error falls through
                // and startup continues.
                if (ce.Filename.EndsWith("user.config"))
                {
                    if (MessageBox.Show("The user.config file could not be opened.\n\nReason: " + ce.Message + "\n\nClick OK to recreate the config file with default settings or Cancel to quit the app.", "Config Error", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        // Deleting the file lets the settings fall back to their defaults on the
                        // next read.
                        File.Delete(ce.Filename);
                        return true;
                    } 
                    else
                    {
                        Shutdown();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The flag is cleared and saved in finally, so an upgrade is attempted at most once per
        /// new settings file, even if it fails.
        /// </summary>
        private void UpgradeSettings()
        {
            if (Paprika.Properties.Settings.Default.UpgradeSettings) {
                try {
                    Paprika.Properties.Settings.Default.Upgrade();
                } catch (Exception e) {
                    Console.WriteLine("Could not upgrade settings file. Reason: {0}", e.Message);
                } finally {
                    Paprika.Properties.Settings.Default.UpgradeSettings = false;
                    Paprika.Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Brings the running window forward on every signal. An import dialog opens only when
        /// exactly two arguments arrive, using the second one; true is returned in all cases.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // If we are minimized, restore us
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();

            if ((args != null) && (args.Count == 2)) {
                ((Views.MainWindow)MainWindow).ShowImportDialog(args[1]);
            }

            return true;
        }

        /// <summary>
        /// Cef.Shutdown runs only if initialization succeeded, since startup can end before or
        /// during Cef.Initialize.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (Cef.IsInitialized)
            {
                Cef.Shutdown();
            }
        }

    }
}
