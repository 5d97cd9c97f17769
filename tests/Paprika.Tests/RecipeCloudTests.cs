/*
 * Drives the program's PaprikaApiClient, SyncManager and StatisticsManager against one
 * RecipeCloudServer on loopback, which every test shares through the lazy Cloud field.
 * Settings.Default is shared state. Cloud writes the API and socket URLs into it before any client
 * is built, and PaprikaApiClient reads them when it is constructed. One test points ApiBaseUrl at
 * its own listener just long enough to build a client, then restores it. Most tests register a
 * fresh random account, so their data on the shared server stays apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Paprika.Billing;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Properties;
using Paprika.Utils;
using RecipeCloud;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// Account, sync, licence and statistics calls through the program's API client, against the
    /// recipe cloud stand-in started once on free loopback ports, with the settings pointed at it.
    /// </summary>
    public class RecipeCloudTests
    {
        /// <summary>
        /// Lazy runs this once, on the first read of Value, so all tests share a single server even
        /// when they run in parallel.
        /// </summary>
        private static readonly Lazy<RecipeCloudServer> Cloud = new Lazy<RecipeCloudServer>(() =>
        {
            // The program reads its version from the entry assembly, which the test's domain
            // lacks; the stand-in's Main, run here with no arguments (it only prints its usage),
            // becomes it.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(RecipeCloudServer).Assembly.Location);
            // Two listeners on port 0 find two free ports, one for HTTP and one for the sync
            // socket. They are stopped before Start so the server can bind those ports itself.
            var ports = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            Array.ForEach(ports, p => p.Start());
            var server = new RecipeCloudServer("127.0.0.1", ((IPEndPoint)ports[0].LocalEndpoint).Port, ((IPEndPoint)ports[1].LocalEndpoint).Port);
            Array.ForEach(ports, p => p.Stop());
            server.Start();
            // Every PaprikaApiClient built after this talks to the local server.
            Settings.Default.ApiBaseUrl = server.BaseUrl;
            Settings.Default.SyncSocketUrl = server.SocketUrl;
            return server;
        });

        private static PaprikaApiClient NewClient()
        {
            // The stand-in starts, and the settings point at it, before the client reads them.
            var cloud = Cloud.Value;
            return new PaprikaApiClient();
        }

        private static async Task<PaprikaApiClient> LoggedInClient()
        {
            var client = NewClient();
            // A random address keeps the account, and everything pushed under it, apart from other
            // tests.
            var email = Guid.NewGuid() + "@example.com";
            var account = await client.RegisterAccountAsync(email, "secret", null);
            // The token from registration serves as the credential with API v2, so no login call
            // is needed.
            client.SetCredentials(email, (string)account["token"], ApiVersion.v2);
            return client;
        }

        [Fact]
        public async Task RegisteredAccountLogsInAndAWrongPasswordIsRefused()
        {
            var client = NewClient();
            // Only this test uses the fixed address. Login must hand back the same token that
            // registration issued.
            var account = await client.RegisterAccountAsync("cook@example.com", "secret", null);
            var login = await client.LoginAsync("cook@example.com", "secret", null);

            Assert.NotNull((string)account["token"]);
            Assert.Equal((string)account["token"], (string)login["token"]);
            await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync("cook@example.com", "wrong", null));
        }

        [Fact]
        public async Task PushedGroceryItemComesBackAndRaisesItsRevision()
        {
            var client = await LoggedInClient();
            // The sync status maps each collection name to a revision. The groceries value is
            // taken before the push, so the final check only needs it to grow.
            var before = (int)(await client.GetSyncStatusAsync(CancellationToken.None))["groceries"];
            var item = new GroceryListItem { Name = "2 lemons", Aisle = "Produce", Ingredient = "lemon", RecipeName = "Tart", OrderFlag = 3 };
            // Initialize runs before ToDictionary, so the pushed dictionary carries the uid and
            // defaults it sets. The uid is compared after the pull.
            item.Initialize();

            await client.MakeSyncUpdateRequest("groceries", new[] { item.ToDictionary() }, CancellationToken.None);
            // Single also fails the test if the fresh account holds any other grocery item.
            var pulled = (JObject)(await client.GetGroceryListItemsAsync(CancellationToken.None)).Single();

            Assert.Equal(item.Uid, (string)pulled["uid"]);
            Assert.Equal("2 lemons", (string)pulled["name"]);
            Assert.Equal("Produce", (string)pulled["aisle"]);
            Assert.Equal("Tart", (string)pulled["recipe"]);
            Assert.Equal(3, (int)pulled["order_flag"]);
            Assert.False((bool)pulled["purchased"]);
            Assert.True((int)(await client.GetSyncStatusAsync(CancellationToken.None))["groceries"] > before);
        }

        [Fact]
        public async Task PushedRecipeComesBackWithItsPhoto()
        {
            var client = await LoggedInClient();
            var photo = Guid.NewGuid() + ".jpg";
            // SetPhoto takes only a file name, so the bytes are written into the database
            // directory first. A random name keeps runs apart.
            Directory.CreateDirectory(SystemUtil.DatabaseDirectory());
            File.WriteAllBytes(Path.Combine(SystemUtil.DatabaseDirectory(), photo), new byte[] { 1, 2, 3 });
            var recipe = new Recipe();
            recipe.Initialize();
            recipe.Name = "Lemon tart";
            recipe.Ingredients = "2 lemons";
            recipe.SetPhoto(photo);
            // The hash computed here is what the recipe listing must report after the push.
            recipe.MarkModifiedAndCalculateHash();

            await client.UpdateRecipeAsync(recipe, CancellationToken.None);
            var listed = await client.GetRecipesAsync(CancellationToken.None);
            var pulled = await client.GetSyncRecipeAsync(recipe.Uid, CancellationToken.None);

            // The listing carries only uid and hash per recipe; the full record comes from
            // GetSyncRecipeAsync.
            Assert.Equal(recipe.HashValue, (string)listed.Single()["hash"]);
            Assert.Equal("Lemon tart", (string)pulled["name"]);
            Assert.Equal("2 lemons", (string)pulled["ingredients"]);
            Assert.Equal(photo, (string)pulled["photo"]);
        }

        [Fact]
        public async Task PageSentForDownloadComesBackAsARecipe()
        {
            var html = "<html><head><title>Lemon Tart</title></head><body></body></html>";

            // The browser view sends the page's HTML, and empty styles where no script ran.
            var recipe = await NewClient().GetRecipeAsync("http://example.com/tart", html, "");

            Assert.Equal("Lemon Tart", (string)recipe["name"]);
        }

        [Fact]
        public async Task SyncCallWithoutCredentialsFailsWithThe401Message()
        {
            // No credentials were set, so the refused call surfaces as a plain Exception carrying
            // this message. ThrowsAsync requires that exact type, so an ApiException would fail
            // the test.
            var e = await Assert.ThrowsAsync<Exception>(() => NewClient().GetSyncStatusAsync(CancellationToken.None));

            Assert.Equal("Invalid or expired credentials. Please log out and log back in again.", e.Message);
        }

        [Fact]
        public async Task LicenceCallsAreRefusedAndTheTrialStays()
        {
            var client = NewClient();

            // Activation is refused and validation fails with ACTIVATION_NOT_FOUND. Neither call
            // may switch the shared PurchaseManager to the full version.
            await Assert.ThrowsAsync<ApiException>(() => client.ActivateLicenseAsync("KEY-1", "install-1", "machine", "os", PurchaseManager.WINDOWS_VERSION));
            var e = await Assert.ThrowsAsync<ApiException>(() => client.ValidateLicenseAsync("KEY-1", "install-1"));
            Assert.Equal(ApiException.ACTIVATION_NOT_FOUND, e.Code);
            Assert.False(PurchaseManager.Shared.IsFullVersion);
        }

        [Fact]
        public async Task RequestsCarryOneUserAgentAfterTheLicenceStateChanges()
        {
            var cloud = Cloud.Value;
            // A free port is found the same way as for the server, then given to an HttpListener
            // so the test can read the raw request.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Settings.Default.ApiBaseUrl = address;
            // The client keeps the listener's address from construction. ApiBaseUrl is restored at
            // once so later clients reach the cloud server again.
            var client = new PaprikaApiClient();
            Settings.Default.ApiBaseUrl = cloud.BaseUrl;

            // SetUserAgent runs on an already built client. The captured header must equal
            // SystemUtil.UserAgent() exactly, with nothing added to it.
            client.SetUserAgent();
            var request = listener.GetContextAsync();
            // The call is not awaited; only the request it sends matters. Closing the response
            // lets it finish.
            var call = client.SubmitStatisticsAsync("install-1", "Windows", "os", "1.0.0", null, false, false);
            var context = await request;
            context.Response.Close();
            listener.Stop();

            Assert.Equal(SystemUtil.UserAgent(), context.Request.UserAgent);
        }

        [DatabaseFact]
        public void LogInWithManualSyncStoresTheAccountAndClearsTheSyncStatuses()
        {
            var cloud = Cloud.Value;
            // DatabaseTests.Main is a shared context. A stored recipes revision of 7 gives LogIn
            // something to clear.
            var context = DatabaseTests.Main.Value;
            context.SyncStatuses.Add(new SyncStatus { Name = "recipes", Revision = 7 });
            context.SaveChanges();
            // AccountEmail is emptied so the later check passes only if LogIn writes it.
            Settings.Default.AccountEmail = "";
            Settings.Default.SyncUpdate = "Manually";
            var syncManager = new SyncManager();
            syncManager.Initialize();

            syncManager.LogIn("cook@example.com", null, "token-1");

            Assert.True(syncManager.IsLoggedIn);
            Assert.Equal("cook@example.com", Settings.Default.AccountEmail);
            // The token is stored encrypted. Decrypting it with the same key name must give back
            // what LogIn received.
            Assert.Equal("token-1", Crypto.Decrypt(Settings.Default.SyncToken, "SYNC_TOKEN_ENCRYPTION_KEY"));
            Assert.Empty(context.SyncStatuses.ToList());
            // LogOut undoes the login so the shared settings don't carry it into other tests.
            syncManager.LogOut();
        }

        [Fact]
        public async Task StatisticsReportStoresAndSendsAnInstallId()
        {
            var cloud = Cloud.Value;
            // An empty InstallUid makes the report create an id and store it.
            Settings.Default.InstallUid = "";

            await StatisticsManager.SubmitStatisticsAsync(false);
            // Reload rereads the saved settings, so the check sees what was persisted and not just
            // an in-memory value.
            Settings.Default.Reload();

            Assert.False(String.IsNullOrEmpty(Settings.Default.InstallUid));
            // The server records each statistics body it receives, and one of them must carry the
            // stored id.
            Assert.Contains(cloud.Statistics, s => (string)s["install_uid"] == Settings.Default.InstallUid);
        }
    }
}
