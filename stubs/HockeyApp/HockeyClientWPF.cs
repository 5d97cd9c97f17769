// Stand-in for HockeySDK.WPF, the crash-report service: it is configured as the real one is,
// keeps no crash reports and sends nothing.
using System.Threading.Tasks;

namespace HockeyApp
{
    /// <summary>
    /// The crash-report client: never has a crash to send.
    /// </summary>
    public class HockeyClientWPF
    {
        public static HockeyClientWPF Instance { get; } = new HockeyClientWPF();

        public bool CrashesAvailable { get { return false; } }

        public void Configure(string appIdentifier, string appVersion, string userId, string contactInformation)
        {
        }

        public Task<bool> SendCrashesNowAsync()
        {
            return Task.FromResult(false);
        }
    }
}
