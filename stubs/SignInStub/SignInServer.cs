/*
 * STAND-IN, not the real services: a plain replacement of the identity server and the platform
 * passport service that the login manager signs in against, so that the library can run here.
 * It listens on http://127.0.0.1:{port}/ and computes every answer from the request and the
 * users in users.json.
 *
 * Identity server: POST /nidp/app?id=dtsso&op=login|refresh|logout&mid=M (JSON answers with
 * "status" "success" or "error"). Access tokens are HS256 JWTs signed with a key made at start.
 * Passport service: GET /api/user and /api/user/avatar, POST /logout, for the CASTGC cookie.
 *
 * Settings: port (first argument or STUB_PORT, default 8085) and access token lifetime in
 * seconds (second argument or STUB_TOKEN_LIFETIME, default 3600; 0 gives tokens that have expired).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SignInStub
{
    public class SignInServer
    {
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly List<Dictionary<string, object>> users;
        private readonly int tokenLifetimeSeconds;
        private readonly byte[] signingKey = RandomBytes(32);
        // refresh token -> (user name, machine id) of the sessions this server issued
        private readonly Dictionary<string, string[]> sessions = new Dictionary<string, string[]>();
        private readonly HashSet<string> endedCookies = new HashSet<string>();
        private HttpListener listener;

        public SignInServer(string usersFile, int tokenLifetimeSeconds)
        {
            users = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(usersFile));
            this.tokenLifetimeSeconds = tokenLifetimeSeconds;
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STUB_PORT") ?? "8085");
            int lifetime = int.Parse(args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("STUB_TOKEN_LIFETIME") ?? "3600");
            string usersFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
            new SignInServer(usersFile, lifetime).Start(port);
            Console.WriteLine("Sign-in stand-in listening on http://127.0.0.1:" + port + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // the listener was stopped
            }
            lock (sessions)
            {
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            string path = request.Url.AbsolutePath;
            if (path == "/nidp/app" && request.HttpMethod == "POST" && request.QueryString["id"] == "dtsso")
            {
                ReplyJson(context, 200, Identity(request.QueryString["op"], request.QueryString["mid"], body));
                return;
            }
            Cookie cas = request.Cookies["CASTGC"];
            Dictionary<string, object> user = cas == null || endedCookies.Contains(cas.Value) ? null : Find("casCookie", cas.Value);
            if (user == null)
            {
                ReplyJson(context, 401, new Dictionary<string, object> { { "error", "unknown or ended CAS session" } });
            }
            else if (path == "/api/user" && request.HttpMethod == "GET")
            {
                var fields = new Dictionary<string, object> {
                    { "firstName", user["firstName"] }, { "lastName", user["lastName"] },
                    { "username", user["username"] }, { "user_uuid", user["uuid"] } };
                ReplyJson(context, 200, new Dictionary<string, object> { { "fields", fields } });
            }
            else if (path == "/api/user/avatar" && request.HttpMethod == "GET")
            {
                Reply(context, 200, "image/png", Convert.FromBase64String((string)user["avatar"]));
            }
            else if (path == "/logout" && request.HttpMethod == "POST")
            {
                endedCookies.Add(cas.Value);
                ReplyJson(context, 200, new Dictionary<string, object> { { "status", "success" } });
            }
            else
            {
                ReplyJson(context, 404, new Dictionary<string, object> { { "error", "not found" } });
            }
        }

        private Dictionary<string, object> Identity(string op, string machineId, string body)
        {
            var answer = new Dictionary<string, object> { { "status", "error" } };
            string[] session;
            if (op == "login")
            {
                var credentials = json.Deserialize<Dictionary<string, object>>(body);
                Dictionary<string, object> user = Find("username", credentials["Username"] as string);
                if (user != null && Equals(user["password"], credentials["Password"]) && !string.IsNullOrEmpty(machineId))
                {
                    string refreshToken = Base64Url(RandomBytes(24));
                    sessions[refreshToken] = new[] { (string)user["username"], machineId };
                    answer["status"] = "success";
                    answer["user"] = user["username"];
                    answer["access_token"] = AccessToken(user);
                    answer["refresh_token"] = refreshToken;
                }
            }
            else if (sessions.TryGetValue(body, out session) && session[1] == machineId)
            {
                answer["status"] = "success";
                if (op == "refresh")
                {
                    answer["access_token"] = AccessToken(Find("username", session[0]));
                }
                else if (op == "logout")
                {
                    sessions.Remove(body);
                }
                else
                {
                    answer["status"] = "error";
                }
            }
            return answer;
        }

        private string AccessToken(Dictionary<string, object> user)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var claims = new Dictionary<string, object> {
                { "sub", user["username"] }, { "dsswFirstName", user["firstName"] }, { "sn", user["lastName"] },
                { "dsswRowID", user["rowId"] }, { "DirXML-ADAliasName", user["alias"] },
                { "iat", now }, { "exp", now + tokenLifetimeSeconds }, { "jti", Base64Url(RandomBytes(9)) } };
            string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes(json.Serialize(claims)));
            using (var hmac = new HMACSHA256(signingKey))
            {
                return unsigned + "." + Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
            }
        }

        private Dictionary<string, object> Find(string field, string value)
        {
            return users.Find(u => value != null && Equals(u[field], value));
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private void ReplyJson(HttpListenerContext context, int status, object answer)
        {
            Reply(context, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(answer)));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] content)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }
}
