// Stand-in for the Lorlerex cloud API server, for builds and tests here: a small in-memory HTTP server on
// 127.0.0.1 that answers the calls the service (ZenleMex's ApiCommunicator) makes, keeps what it is sent and gives
// it back. Users, forms and catalogs come from a JSON file (see users.example.json); nothing is persisted.
// Routes: POST api/v4/auth; restapi/* (v3 calls, ApiException errors); v4/* (tasks, forms, register, roles,
// catalog status, hrm); files/{id} (uploaded files); GET _state (everything stored, for reading back).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlerexCloud
{
    public sealed partial class CloudServer : IDisposable
    {
        public const string InvalidCredentialsCode = "invalid_credentials";
        public const string InvalidTokenCode = "AuthorizationErrorInvalidToken";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly JObject _seed;
        private Thread _thread;

        public CloudServer(int port, string usersFile)
        {
            Port = port;
            BaseUrl = $"http://127.0.0.1:{port}/";
            _seed = JObject.Parse(File.ReadAllText(usersFile));
            LoadSeed();
            _listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; }
        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "LorlerexCloud" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.Trim('/');
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                Reply reply;
                lock (_sync)
                    reply = Route(request.HttpMethod, path, request, body);
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {e}");
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(new JObject { ["error"] = e.Message, ["error_code"] = "server_error" }.ToString());
                    response.StatusCode = 500;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body;
        }

        private static Reply Json(JToken token, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(token.ToString(Formatting.None)) };

        /// <summary>A v3 error: {"ApiException": {"Code", "Message"}}.</summary>
        private static Reply V3Error(string code, string message, int status = 200) =>
            Json(new JObject { ["ApiException"] = new JObject { ["Code"] = code, ["Message"] = message } }, status);

        /// <summary>A v4 error: {"error", "error_code"}.</summary>
        private static Reply V4Error(string code, string message, int status) =>
            Json(new JObject { ["error"] = message, ["error_code"] = code }, status);

        private static JObject ParseBody(byte[] body)
        {
            if (body == null || body.Length == 0) return new JObject();
            var token = JToken.Parse(Encoding.UTF8.GetString(body));
            return token as JObject ?? new JObject { ["value"] = token };
        }

        private Reply Route(string method, string path, HttpListenerRequest request, byte[] body)
        {
            if (path == "api/v4/auth" && method == "POST")
                return Auth(ParseBody(body));
            if (path == "_state" && method == "GET")
                return Json(State());

            var user = Authenticate(request);
            if (user == null)
                return Json(new JObject
                {
                    ["ApiException"] = new JObject { ["Code"] = InvalidTokenCode, ["Message"] = "Token is invalid or missing." },
                    ["error"] = "Token is invalid or missing.",
                    ["error_code"] = "authorization_error"
                }, 401);

            var parts = path.Split('/');
            if (parts[0] == "restapi")
                return RouteV3(method, parts.Skip(1).ToArray(), request, body, user);
            if (parts[0] == "v4")
                return RouteV4(method, parts.Skip(1).ToArray(), request, body, user);
            if (parts[0] == "files" && parts.Length == 2 && method == "GET")
                return DownloadFile(parts[1]);
            return V4Error("not_found", $"No route for {method} /{path}.", 404);
        }

        #region Users and tokens

        private readonly Dictionary<string, JObject> _tokens = new Dictionary<string, JObject>();

        private IEnumerable<JObject> Users => (_seed["users"] as JArray ?? new JArray()).OfType<JObject>();

        /// <summary>
        /// Login (case-insensitive) and secret key (exact) must match a user of the file; a wrong
        /// pair is refused with 401 and error_code invalid_credentials.
        /// </summary>
        private Reply Auth(JObject body)
        {
            var login = (string)body["login"];
            var secret = (string)body["security_key"];
            var user = Users.FirstOrDefault(u => string.Equals((string)u["login"], login, StringComparison.OrdinalIgnoreCase)
                                                 && (string)u["secret"] == secret && !string.IsNullOrEmpty(secret));
            if (user == null)
                return V4Error(InvalidCredentialsCode, "Invalid login or secret key.", 401);
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = user;
            return Json(new JObject
            {
                ["access_token"] = token,
                ["base_url"] = BaseUrl,
                ["api_url"] = BaseUrl + "v4/",
                ["files_url"] = BaseUrl + "files/"
            });
        }

        private JObject Authenticate(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            _tokens.TryGetValue(header.Substring(7).Trim(), out var user);
            return user;
        }

        private static JObject PersonOf(JObject user) => new JObject
        {
            ["Id"] = user["id"],
            ["FirstName"] = user["firstName"],
            ["LastName"] = user["lastName"],
            ["Email"] = user["email"] ?? user["login"]
        };

        private JObject FindPerson(int? id)
        {
            var user = id == null ? null : Users.FirstOrDefault(u => (int?)u["id"] == id);
            return user == null ? (id == null ? null : new JObject { ["Id"] = id }) : PersonOf(user);
        }

        #endregion
    }
}
