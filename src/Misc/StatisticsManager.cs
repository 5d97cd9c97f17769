/*
 * Gathers install, platform, version, account and purchase details and sends them through the
 * shared API client, logging a failure instead of throwing it.
 */
using GalaSoft.MvvmLight;
using Paprika.Properties;
using System;
using System.Threading.Tasks;

namespace Paprika.Misc
{
    class StatisticsManager
    {
        public static async Task SubmitStatisticsAsync(bool isActivatingNow)
        {
            // Prepare parameters
            var installUid = Properties.Settings.Default.InstallUid;
            // The install id is created on first run and saved at once, so every later submission
            // reuses the same id.
            if (string.IsNullOrEmpty(installUid))
            {
                installUid = Guid.NewGuid().ToString();
                Properties.Settings.Default.InstallUid = installUid;
                Properties.Settings.Default.Save();
            }
            var platform = "Windows";
            var osVersion = Environment.OSVersion.ToString();
            var appVersion = Paprika.Utils.SystemUtil.AppVersion().ToString(3);
            // An empty saved email is sent as null rather than as an empty string.
            var accountEmail = !string.IsNullOrEmpty(Settings.Default.AccountEmail) ? Settings.Default.AccountEmail : null;
            var activated = Billing.PurchaseManager.Shared.IsFullVersion;

            // Make request
            try
            {
                await PaprikaApiClient.SharedClient.SubmitStatisticsAsync(
                    installUid, platform, osVersion, appVersion, accountEmail, activated, isActivatingNow);
            }
            catch (Exception exc)
            {
                // Request errors are caught here, so callers awaiting this method never see a
                // failure.
                Console.WriteLine("Error submitting statistics: {0}", exc.Message);
            }
        }
    }
}
