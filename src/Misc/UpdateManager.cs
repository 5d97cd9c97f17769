using System;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json.Linq;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;

namespace Paprika.Misc
{
    /// <summary>
    /// Reads the latest version's record from the update feed and offers a newer version through
    /// UpdateDialog.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// A version the user skipped, or asked to be reminded of later, is only offered again
        /// when the user asks for the check. A failed check is only reported when the user asked.
        /// </summary>
        public async void CheckForUpdates(bool userInitiated)
        {
            JObject latest;
            try
            {
                using (var client = new HttpClient())
                {
                    latest = JObject.Parse(await client.GetStringAsync(Settings.Default.UpdateFeedUrl));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking for updates: " + ex.Message);
                if (userInitiated)
                {
                    MessageBox.Show("Could not check for updates.\n\n(" + ex.Message + ")", "Software Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            var currentVersion = new Version((string)latest["version"]);
            var installedVersion = SystemUtil.AppVersion();
            if (currentVersion <= installedVersion)
            {
                if (userInitiated)
                {
                    MessageBox.Show("You have the latest version of Paprika.", "Software Update", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            if (!userInitiated && Settings.Default.LastKnownVersion == currentVersion.ToString(3))
            {
                if (Settings.Default.SkipCurrentVersion)
                {
                    return;
                }
                if (!String.IsNullOrEmpty(Settings.Default.RemindLater) && DateUtil.FromString(Settings.Default.RemindLater) > DateTime.Now)
                {
                    return;
                }
            }

            var dialog = new UpdateDialog()
            {
                CurrentVersion = currentVersion,
                InstalledVersion = installedVersion,
                DownloadUrl = (string)latest["download_url"],
                ChangeLogUrl = (string)latest["changelog_url"],
                Hash = (string)latest["hash"],
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }
    }
}
