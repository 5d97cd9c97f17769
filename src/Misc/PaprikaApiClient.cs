/*
 * Wraps one HttpClient to call a versioned web API whose base address comes from application
 * settings. Public methods build multipart form bodies, often compressed JSON via
 * StringUtil.Compress, and pass them with a relative path to MakeRequest. MakeRequest adds the
 * api/{Version}/ prefix, sets or strips the Authorization header, picks POST or GET, and unwraps
 * the JSON envelope. Credentials and Version are shared state, so SetCredentials must run before
 * sync calls for them to be authenticated, and a version change redirects all later requests.
 * Account, license, recipe parsing and statistics calls go out without authentication.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paprika.Billing;
using Paprika.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Paprika.Utils;
using System.Collections.Concurrent;

namespace Paprika.Misc
{
    public class PaprikaApiClient
    {
        /// <summary>
        /// Defaults to v2; its ToString() text becomes the path segment after api/, so v2 yields
        /// api/v2/...
        /// </summary>
        public ApiVersion Version { get; private set; } = ApiVersion.v2;
        
        /// <summary>
        /// Applied only to requests made with useAuth; null before any credentials are set or after
        /// ClearCredentials, and then those requests go out without the header.
        /// </summary>
        AuthenticationHeaderValue _authorization;
        HttpClient httpClient;
        static PaprikaApiClient _sharedClient;
        /// <summary>
        /// Created on first access and reused afterwards; instances made with new
        /// PaprikaApiClient() keep their own credentials and version.
        /// </summary>
        public static PaprikaApiClient SharedClient
        {
            get { return _sharedClient ?? (_sharedClient = new PaprikaApiClient()); }
        }

        public PaprikaApiClient()
        {
            httpClient = new HttpClient();
            // BASE_URL is read only here, so a later change to the setting affects only clients
            // created afterwards.
            httpClient.BaseAddress = new Uri(BASE_URL);
            SetUserAgent();
        }
        
        public void SetUserAgent()
        {
            // Removing first keeps repeated calls from adding a second User-Agent value to the
            // default headers.
            httpClient.DefaultRequestHeaders.Remove("User-Agent");
            httpClient.DefaultRequestHeaders.Add("User-Agent", SystemUtil.UserAgent());
        }

        public void SetVersion(ApiVersion version)
        {
            Version = version;
        }

        public void SetCredentials(string email, string token, ApiVersion version)
        {
            if (version == ApiVersion.v1) {
                var authByteArray = Encoding.UTF8.GetBytes(email + ":" + token);
                _authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authByteArray));
            } else if (version == ApiVersion.v2) {
                _authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            Version = version;
        }
        
        public void ClearCredentials()
        {
            // Authenticated calls still run after this, but without an Authorization header,
            // because MakeRequest only applies it when this field is non-null.
            _authorization = null;
        }

        public async Task<JObject> GetRecipeAsync(string recipeUrl, string html, string styles)
        {
            // The page HTML and the styles are both compressed and sent as file parts named
            // recipe.html and styles.json, with the URL as a plain field.
            var htmlBytes = StringUtil.Compress(html);
            var stylesBytes = StringUtil.Compress(styles);
            using (var data = new MultipartFormDataContent())
            {
                data.Add(new StringContent(recipeUrl), "url");
                data.Add(new ByteArrayContent(htmlBytes), "html", "recipe.html");
                data.Add(new ByteArrayContent(stylesBytes), "styles", "styles.json");
                return await MakeRequest("recipe/", data) as JObject;
            }
        }

        public async Task<JObject> LoginAsync(string email, string password, Purchase purchase)
        {
            using (var data = new MultipartFormDataContent()) {
                data.Add(new StringContent(email), "email");
                data.Add(new StringContent(password), "password");
                // Purchase data and signature are optional; a null purchase sends only email and
                // password.
                if (purchase != null) {
                    data.Add(new StringContent(purchase.Data), "data");
                    data.Add(new StringContent(purchase.Signature), "signature");
                }
                return await MakeRequest("account/login/", data) as JObject;
            }
        }

        public async Task<JObject> RegisterAccountAsync(string email, string password, Purchase purchase)
        {
            using (var data = new MultipartFormDataContent()) {
                data.Add(new StringContent(email), "email");
                data.Add(new StringContent(password), "password");
                if (purchase != null) {
                    data.Add(new StringContent(purchase.Data), "data");
                    data.Add(new StringContent(purchase.Signature), "signature");
                }
                return await MakeRequest("account/register/", data) as JObject;
            }
        }

        public async Task<JToken> SubmitStatisticsAsync(string installUid, string os, string osVersion, string appVersion, string syncEmail, bool isActivated, bool isActivatingNow)
        {
            var data = new Dictionary<string, object>() {
                {"install_uid", installUid},
                {"os", os},
                {"os_version", osVersion},
                {"app_version", appVersion},
                {"sync_email", syncEmail},
                {"is_activated", isActivated},
                {"is_activating_now", isActivatingNow}
            };
            // All fields travel as one compressed JSON file part, and the raw result token is
            // returned rather than cast to an object.
            var bytes = StringUtil.Compress(JsonConvert.SerializeObject(data));
            using (var content = new MultipartFormDataContent()) {
                content.Add(new ByteArrayContent(bytes), "data", "file");
                return await MakeRequest("statistics/", content);
            }
        }

        public async Task<JObject> ActivateLicenseAsync(string key, string installUid, string machineName, string osVersion, string productId)
        {
            using (var content = new MultipartFormDataContent()) {
                content.Add(new StringContent(key), "key");
                content.Add(new StringContent(installUid), "install_uid");
                content.Add(new StringContent(machineName), "machine_name");
                content.Add(new StringContent(osVersion), "os_version");
                content.Add(new StringContent(productId), "product_id");
                return await MakeRequest("license/activate/", content) as JObject;
            }
        }

        public async Task<JObject> ValidateLicenseAsync(string key, string installUid)
        {
            using (var content = new MultipartFormDataContent()) {
                content.Add(new StringContent(key), "key");
                content.Add(new StringContent(installUid), "install_uid");
                return await MakeRequest("license/validate/", content) as JObject;
            }
        }

        public async Task<JObject> DeactivateLicenseAsync(string key, string installUid)
        {
            using (var content = new MultipartFormDataContent()) {
                content.Add(new StringContent(key), "key");
                content.Add(new StringContent(installUid), "install_uid");
                return await MakeRequest("license/deactivate/", content) as JObject;
            }
        }

        /// <summary>
        /// Each sync getter casts with as, so a result of a different JSON shape comes back as null
        /// instead of throwing.
        /// </summary>
        public async Task<JArray> GetBookmarksAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("bookmarks", token) as JArray;
        }

        public async Task<JArray> GetGroceryListItemsAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("groceries", token) as JArray;
        }

        public async Task<JArray> GetCategoriesAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("categories", token) as JArray;
        }

        public async Task<JArray> GetRecipesAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("recipes", token) as JArray;
        }

        public async Task<JArray> GetMealsAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("meals", token) as JArray;
        }

        public async Task<JArray> GetMenusAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("menus", token) as JArray;
        }

        public async Task<JArray> GetMenuItemsAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("menuitems", token) as JArray;
        }

        public async Task<JArray> GetPantryAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("pantry", token) as JArray;
        }

        public async Task<JObject> GetSyncStatusAsync(CancellationToken token)
        {
            return await MakeSyncGetRequestAsync("status", token) as JObject;
        }

        public async Task<JObject> GetSyncRecipeAsync(string uid, CancellationToken token)
        {
            // The uid is inserted into the path as given, e.g. uid abc yields sync/recipe/abc/.
            return await MakeSyncGetRequestAsync(String.Format("recipe/{0}", uid), token) as JObject;
        }

        /// <summary>
        /// Each sync updater posts the whole collection in a single request through
        /// MakeSyncUpdateRequest.
        /// </summary>
        public async Task UpdateBookmarksAsync(IEnumerable<OrderedDictionary> bookmarks, CancellationToken token)
        {
            await MakeSyncUpdateRequest("bookmarks", bookmarks, token);
        }

        public async Task UpdateGroceriesAsync(IEnumerable<OrderedDictionary> groceries, CancellationToken token)
        {
            await MakeSyncUpdateRequest("groceries", groceries, token);
        }

        public async Task UpdateCategoriesAsync(IEnumerable<OrderedDictionary> categories, CancellationToken token)
        {
            await MakeSyncUpdateRequest("categories", categories, token);
        }

        public async Task UpdateMealsAsync(IEnumerable<OrderedDictionary> meals, CancellationToken token)
        {
            await MakeSyncUpdateRequest("meals", meals, token);
        }

        public async Task UpdatePantryAsync(IEnumerable<OrderedDictionary> pantry, CancellationToken token)
        {
            await MakeSyncUpdateRequest("pantry", pantry, token);
        }

        public async Task UpdateMenusAsync(IEnumerable<OrderedDictionary> menus, CancellationToken token)
        {
            await MakeSyncUpdateRequest("menus", menus, token);
        }

        public async Task UpdateMenuItemsAsync(IEnumerable<OrderedDictionary> menuItems, CancellationToken token)
        {
            await MakeSyncUpdateRequest("menuitems", menuItems, token);
        }

        public async Task PostNotifyAsync(CancellationToken token)
        {
            // No body is sent, so forcePost is what makes this a POST rather than a GET.
            await MakeRequest("sync/notify/", null, token, true, true);
        }

        public async Task<JToken> UpdateRecipeAsync(Recipe recipe, CancellationToken token)
        {
            // The hash is added to the dictionary before serialization so that it travels inside
            // the recipe data.
            var data = recipe.ToDictionary();
            data["hash"] = recipe.HashValue;
            var bytes = StringUtil.Compress(JsonConvert.SerializeObject(data));
            using (var content = new MultipartFormDataContent()) {
                content.Add(new ByteArrayContent(bytes), "data", "file");
                // Deleted recipes never upload a photo. Otherwise the file at PhotoPath is opened
                // for reading, which throws if it is missing, and sent under its file name. The
                // stream belongs to the multipart content and is disposed with it when the using
                // block ends.
                if (recipe.Status != "deleted" && recipe.PhotoPath != null) {
                    var photoPathKey = Path.GetFileName(recipe.PhotoPath);
                    content.Add(new StreamContent(new FileStream(recipe.PhotoPath, FileMode.Open, FileAccess.Read)), "photo_upload", photoPathKey);
                }
                return await MakeRequest(String.Format("sync/recipe/{0}/", recipe.Uid), content, token, true);
            }
        }
        
        /// <summary>
        /// Read from application settings on each access.
        /// </summary>
        static string BASE_URL => Properties.Settings.Default.ApiBaseUrl;
        
        /// <summary>
        /// Common path for every call: the relative url gets the api/ and version prefix, e.g.
        /// "sync/bookmarks/" under v2 becomes api/v2/sync/bookmarks/, resolved against the base
        /// address. The token is optional, and calls without one use the HttpClient overloads that
        /// take none.
        /// </summary>
        async Task<JToken> MakeRequest(string url, HttpContent content, CancellationToken? token = null, bool useAuth = false, bool forcePost = false)
        {
            url = "api/" + Version.ToString() + "/" + url;
            
            // DefaultRequestHeaders belong to the shared HttpClient, so the header is removed for
            // unauthenticated calls; otherwise a header left by an earlier authenticated call
            // would go out with this one too.
            if (useAuth && _authorization != null) {
                httpClient.DefaultRequestHeaders.Authorization = _authorization;
            } else {
                httpClient.DefaultRequestHeaders.Remove("Authorization");
            }

            HttpResponseMessage response;
            // POST whenever there is a body or forcePost is set; GET only for body-less calls such
            // as the sync reads.
            if (content != null || forcePost) {
                if (token != null) {
                    response = await httpClient.PostAsync (url, content, token.Value);
                } else {
                    response = await httpClient.PostAsync (url, content);
                }
            } else {
                if (token != null) {
                    response = await httpClient.GetAsync (url, token.Value);
                } else {
                    response = await httpClient.GetAsync (url);
                }
            }

            Int32 statusCode = (Int32)response.StatusCode;
            // Any 4xx or 5xx status throws a plain Exception with a user-facing message before the
            // body is read. 401 and 503 get their own wording, while e.g. 404 yields the generic
            // text with the status number.
            if (statusCode >= 400) {
                String message = String.Format ("There was an error with your request. (HTTP status: {0})", statusCode);
                if (statusCode == 401) {
                    message = "Invalid or expired credentials. Please log out and log back in again.";
                } else if (statusCode == 503) {
                    message = "Server maintenance. Please try again later.";
                }
                throw new Exception (message);
            }

            var text = await response.Content.ReadAsStringAsync();
            // The body must be a JSON object, or JObject.Parse throws. An error member becomes an
            // ApiException with the server's message and numeric code, so callers can tell API
            // errors from HTTP failures by exception type.
            var json = JObject.Parse (text);
            if (json ["error"] != null) {
                JObject error = (JObject)json ["error"];
                String message = (String)error ["message"];
                Int32 code = (Int32)error ["code"];
                throw new ApiException (message, code);
            }

            // On success the result member is returned, or null when the envelope has none.
            return json ["result"];
        }

        /// <summary>
        /// Serializes the whole collection to one JSON array, compresses it, and posts it as a
        /// single file part to sync/{entity}/ with authentication.
        /// </summary>
        public async Task<JToken> MakeSyncUpdateRequest(string entity, IEnumerable<OrderedDictionary> objects, CancellationToken token)
        {
            var bytes = StringUtil.Compress(JsonConvert.SerializeObject(objects));
            using (var content = new MultipartFormDataContent()) {
                content.Add(new ByteArrayContent(bytes), "data", "file");
                return await MakeRequest(String.Format("sync/{0}/", entity), content, token, true);
            }
        }

        async Task<JToken> MakeSyncGetRequestAsync(string entity, CancellationToken token)
        {
            // Null content makes MakeRequest issue an authenticated GET.
            return await MakeRequest(String.Format ("sync/{0}/", entity), null, token, true);
        }
    }
}
