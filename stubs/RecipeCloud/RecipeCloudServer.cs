// Stand-in for the recipe cloud service: a small server on a loopback address that answers every
// path the program's API client calls (accounts, sync, statistics, licences, recipe reading, the
// update feed) and pushes sync updates on its web socket. Everything is kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RecipeCloud
{
    /// <summary>
    /// The service: HTTP at BaseUrl (paths api/v1/... and api/v2/...) and the web socket at
    /// SocketUrl. Errors come back as {"error": {"message", "code"}} or as an HTTP status.
    /// </summary>
    public class RecipeCloudServer
    {
        public const int InvalidRequest = 1;
        public const int ActivationNotFound = 1000;

        private static readonly string[] Entities = { "bookmarks", "groceries", "categories", "recipes", "meals", "menus", "menuitems", "pantry" };

        private readonly object _lock = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> _photos = new Dictionary<string, byte[]>();
        private readonly ConcurrentDictionary<string, string> _subscribers = new ConcurrentDictionary<string, string>();
        private readonly string _updateFeedFile;
        private readonly WebSocketServer _socketServer;
        private HttpListener _listener;

        public string BaseUrl { get; private set; }
        public string SocketUrl { get; private set; }

        /// <summary>
        /// The statistics reports received, oldest first.
        /// </summary>
        public List<JObject> Statistics { get; private set; } = new List<JObject>();

        /// <summary>
        /// The update feed serves the JSON record in updateFeedFile (version, download_url,
        /// changelog_url, hash), or 404 when there is none.
        /// </summary>
        public RecipeCloudServer(string address, int port, int socketPort, string updateFeedFile = null)
        {
            BaseUrl = String.Format("http://{0}:{1}/", address, port);
            SocketUrl = String.Format("ws://{0}:{1}/socket/", address, socketPort);
            _updateFeedFile = updateFeedFile;
            _socketServer = new WebSocketServer(IPAddress.Parse(address), socketPort);
            _socketServer.AddWebSocketService<SyncSocket>("/socket", socket => socket.Server = this);
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _socketServer.Start();
            Task.Run(() => Listen());
        }

        public void Stop()
        {
            _socketServer.Stop();
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var handling = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                var photo = Regex.Match(path, "^/photos/([0-9a-f]+)/");
                if (photo.Success)
                {
                    byte[] bytes;
                    lock (_lock)
                    {
                        if (!_photos.TryGetValue(photo.Groups[1].Value, out bytes)) throw new Refusal(404);
                    }
                    Write(response, 200, bytes, "application/octet-stream");
                    return;
                }
                var api = Regex.Match(path, "^/api/v[12]/(.+)$");
                if (!api.Success) throw new Refusal(404);
                var body = Route(api.Groups[1].Value, context.Request);
                Write(response, 200, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), "application/json");
            }
            catch (Refusal r) when (r.Status == 200)
            {
                var error = new JObject { ["error"] = new JObject { ["message"] = r.Message, ["code"] = r.Code } };
                Write(response, 200, Encoding.UTF8.GetBytes(error.ToString(Formatting.None)), "application/json");
            }
            catch (Refusal r)
            {
                Write(response, r.Status, new byte[0], "text/plain");
            }
            catch (Exception e)
            {
                Console.WriteLine("RecipeCloud: " + e);
                Write(response, 500, new byte[0], "text/plain");
            }
        }

        private static void Write(HttpListenerResponse response, int status, byte[] body, string contentType)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private JToken Route(string path, HttpListenerRequest request)
        {
            var form = Multipart.Read(request);
            switch (path)
            {
                case "account/register/":
                    return Result(Register(Text(form, "email"), Text(form, "password")));
                case "account/login/":
                    return Result(LogIn(Text(form, "email"), Text(form, "password")));
                case "statistics/":
                    lock (_lock)
                    {
                        Statistics.Add(JObject.Parse(Unzip(form, "data")));
                    }
                    return Result(true);
                case "license/activate/":
                    throw new Refusal("This product key is not valid.", InvalidRequest);
                case "license/validate/":
                case "license/deactivate/":
                    throw new Refusal("No activation was found for this product key.", ActivationNotFound);
                case "recipe/":
                    return Result(RecipePage.Read(Unzip(form, "html")));
                case "update/":
                    if (_updateFeedFile == null || !File.Exists(_updateFeedFile)) throw new Refusal(404);
                    return JObject.Parse(File.ReadAllText(_updateFeedFile));
            }
            if (!path.StartsWith("sync/")) throw new Refusal(404);
            var account = Authenticate(request.Headers["Authorization"]);
            lock (_lock)
            {
                return Result(Sync(account, path.Substring("sync/".Length), request.HttpMethod == "POST", form));
            }
        }

        private static JObject Result(JToken result)
        {
            return new JObject { ["result"] = result };
        }

        private JObject Register(string email, string password)
        {
            if (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password)) throw new Refusal("Please enter an email and a password.", InvalidRequest);
            lock (_lock)
            {
                if (_accounts.ContainsKey(email)) throw new Refusal("An account with this email already exists.", InvalidRequest);
                _accounts[email] = new Account { Email = email, Password = password, Token = Guid.NewGuid().ToString("N") };
            }
            return LogIn(email, password);
        }

        private JObject LogIn(string email, string password)
        {
            lock (_lock)
            {
                Account account;
                if (email == null || !_accounts.TryGetValue(email, out account) || account.Password != password)
                {
                    throw new Refusal("Invalid email or password.", InvalidRequest);
                }
                return new JObject { ["email"] = account.Email, ["token"] = account.Token };
            }
        }

        /// <summary>
        /// Basic carries "email:password" (v1), Bearer the token from login (v2); anything else
        /// is answered with 401.
        /// </summary>
        private Account Authenticate(string header)
        {
            lock (_lock)
            {
                Account account = null;
                if (header != null && header.StartsWith("Bearer "))
                {
                    account = _accounts.Values.FirstOrDefault(a => a.Token == header.Substring("Bearer ".Length));
                }
                else if (header != null && header.StartsWith("Basic "))
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring("Basic ".Length))).Split(new[] { ':' }, 2);
                    if (pair.Length == 2 && _accounts.TryGetValue(pair[0], out account) && account.Password != pair[1]) account = null;
                }
                return account ?? throw new Refusal(401);
            }
        }

        /// <summary>
        /// Each stored, updated or deleted item raises its entity's revision by one, as the
        /// client counts its pushed items.
        /// </summary>
        private JToken Sync(Account account, string path, bool post, Dictionary<string, Multipart.Part> form)
        {
            if (path == "status/") return JObject.FromObject(account.Revisions);
            if (path == "notify/")
            {
                Notify(account.Email);
                return true;
            }
            var recipes = account.Items["recipes"];
            if (path == "recipes/" && !post)
            {
                return new JArray(recipes.Values.Select(r => new JObject { ["uid"] = r["uid"], ["hash"] = r["hash"] }));
            }
            var recipe = Regex.Match(path, "^recipe/([^/]+)/$");
            if (recipe.Success && post) return StoreRecipe(account, recipe.Groups[1].Value, form);
            if (recipe.Success)
            {
                JObject stored;
                if (!recipes.TryGetValue(recipe.Groups[1].Value, out stored)) throw new Refusal(404);
                return stored.DeepClone();
            }
            var entity = path.TrimEnd('/');
            if (entity == "recipes" || !account.Items.ContainsKey(entity)) throw new Refusal(404);
            var items = account.Items[entity];
            if (!post) return new JArray(items.Values.Select(i => i.DeepClone()));
            foreach (JObject item in JArray.Parse(Unzip(form, "data")))
            {
                var uid = (string)item["uid"];
                if ((bool?)item["deleted"] == true) items.Remove(uid);
                else items[uid] = item;
                account.Revisions[entity]++;
            }
            return true;
        }

        /// <summary>
        /// A new photo_upload is served at its own photo_url; a recipe pushed again without one
        /// keeps the photo it had, unless its photo is gone.
        /// </summary>
        private JToken StoreRecipe(Account account, string uid, Dictionary<string, Multipart.Part> form)
        {
            var recipes = account.Items["recipes"];
            var recipe = JObject.Parse(Unzip(form, "data"));
            account.Revisions["recipes"]++;
            if ((bool?)recipe["deleted"] == true)
            {
                recipes.Remove(uid);
                return true;
            }
            Multipart.Part photo;
            JObject old;
            if (form.TryGetValue("photo_upload", out photo))
            {
                var id = Guid.NewGuid().ToString("N");
                _photos[id] = photo.Data;
                recipe["photo_url"] = BaseUrl + "photos/" + id + "/" + Uri.EscapeDataString(photo.FileName ?? "photo.jpg");
                if ((string)recipe["photo_hash"] == null)
                {
                    using (var sha = SHA256.Create())
                    {
                        recipe["photo_hash"] = BitConverter.ToString(sha.ComputeHash(photo.Data)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            else if (recipes.TryGetValue(uid, out old) && (string)recipe["photo"] != null && old["photo_url"] != null)
            {
                recipe["photo_url"] = old["photo_url"];
                recipe["photo_hash"] = recipe["photo_hash"] ?? old["photo_hash"];
            }
            recipes[uid] = recipe;
            return true;
        }

        /// <summary>
        /// Sends {"event":"update"} to the sockets subscribed with this email. The notifying
        /// client has closed its own socket for the length of its sync, so it is not among them.
        /// </summary>
        private void Notify(string email)
        {
            var sessions = _socketServer.WebSocketServices["/socket"].Sessions;
            foreach (var subscriber in _subscribers.Where(s => String.Equals(s.Value, email, StringComparison.OrdinalIgnoreCase)))
            {
                sessions.SendToAsync("{\"event\":\"update\"}", subscriber.Key, null);
            }
        }

        internal void Subscribe(string session, string email)
        {
            _subscribers[session] = email;
        }

        internal void Unsubscribe(string session)
        {
            string email;
            _subscribers.TryRemove(session, out email);
        }

        private static string Text(Dictionary<string, Multipart.Part> form, string name)
        {
            Multipart.Part part;
            return form.TryGetValue(name, out part) ? Encoding.UTF8.GetString(part.Data) : null;
        }

        /// <summary>
        /// A part as the client writes it: gzip of UTF-8 text.
        /// </summary>
        private static string Unzip(Dictionary<string, Multipart.Part> form, string name)
        {
            Multipart.Part part;
            if (!form.TryGetValue(name, out part)) throw new Refusal(400);
            using (var zip = new GZipStream(new MemoryStream(part.Data), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private class Account
        {
            public string Email;
            public string Password;
            public string Token;
            public Dictionary<string, int> Revisions = Entities.ToDictionary(e => e, e => 0);
            public Dictionary<string, Dictionary<string, JObject>> Items = Entities.ToDictionary(e => e, e => new Dictionary<string, JObject>());
        }

        /// <summary>
        /// Status 200 with a message and code becomes the error object; any other status is sent
        /// as it is.
        /// </summary>
        private class Refusal : Exception
        {
            public int Status { get; private set; }
            public int Code { get; private set; }

            public Refusal(string message, int code) : base(message)
            {
                Status = 200;
                Code = code;
            }

            public Refusal(int status)
            {
                Status = status;
            }
        }
    }

    /// <summary>
    /// One client's connection at /socket/: {"event":"subscribe","email":...} subscribes it to the
    /// updates of that account.
    /// </summary>
    internal class SyncSocket : WebSocketBehavior
    {
        public RecipeCloudServer Server { get; set; }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JObject.Parse(e.Data);
            if ((string)message["event"] == "subscribe")
            {
                Server.Subscribe(ID, (string)message["email"]);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Server.Unsubscribe(ID);
        }
    }
}
