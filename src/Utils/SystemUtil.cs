/*
 * Locates the app's folders and identifies the running build. The install folder, the per-user
 * local data folder and its Data subfolder are each computed once and kept in static fields. The
 * version comes from the entry assembly, and the user-agent string adds the OS description and a
 * trial marker. OpenURL hands a URL to the system and ignores any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Paprika.Billing;

namespace Paprika.Utils
{
    public static class SystemUtil
    {
        public static string InstallDirectory()
        {
            if (_installDirectory == null)
            {
                _installDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            return _installDirectory;
        }

        private static string _installDirectory;

        public static string LocalDataDirectory()
        {
            if (_localDataDirectory == null)
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A Paprika folder under the current user's local application data;
                // DatabaseDirectory puts "Data" beneath it.
                _localDataDirectory = Path.Combine(localAppData, "Paprika");
            }

            return _localDataDirectory;
        }

        private static string _localDataDirectory;

        public static string DatabaseDirectory()
        {
            if (_databaseDirectory == null)
            {
                _databaseDirectory = Path.Combine(LocalDataDirectory(), "Data");
            }

            return _databaseDirectory;
        }

        private static string _databaseDirectory;

        public static Version AppVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }


        public static string UserAgent()
        {
            Version appVersion = SystemUtil.AppVersion();
            string osVersion = Environment.OSVersion.ToString();

            string userAgent = string.Format("Paprika Recipe Manager/{0} ({1})", appVersion.ToString(3), osVersion);

            if (!PurchaseManager.Shared.IsFullVersion)
                userAgent += " Trial";

            return userAgent;
        }

        public static void OpenURL(string url)
        {
            try
            {
                // The URL itself is passed as the thing to start. If that throws, it is retried as
                // an argument to explorer.exe, and a second failure is swallowed, so callers never
                // get an exception.
                Process.Start(new ProcessStartInfo(url));
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", url));
                }
                catch
                {
                    // Fail silently
                }
            }
        }
    }
}
