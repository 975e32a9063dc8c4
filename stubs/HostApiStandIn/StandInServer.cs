// Stand-in for the remote services Fennotra Browser calls: the host API that validates a Client ID
// (a real lookup in clients.json) and a plain identity provider (MFA flag, token exchange, token
// refresh with rotating refresh tokens and short-lived signed ID tokens). Loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace HostApiStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _accessToken;
        private readonly Dictionary<string, Dictionary<string, object>> _clients;
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly byte[] _signingKey = Guid.NewGuid().ToByteArray();

        public StandInServer(int port, string clientsFile)
        {
            var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(clientsFile));
            _accessToken = (string)data["accessToken"];
            _clients = ((System.Collections.IEnumerable)data["clients"]).Cast<Dictionary<string, object>>()
                .ToDictionary(client => (string)client["accountCode"], StringComparer.Ordinal);
            foreach (var client in _clients.Values)
                _refreshTokens[(string)client["refreshToken"]] = (string)client["accountCode"];
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose() => _listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception exception) when (exception is ObjectDisposedException || exception is HttpListenerException)
            {
                return;
            }

            int status;
            object answer;
            lock (_refreshTokens)
            {
                (status, answer) = Answer(context.Request);
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
            var body = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            if (request.HttpMethod == "POST" && path == "/api/GetFennotraServerEndpoint")
            {
                if (request.Headers["AccessToken"] != _accessToken)
                    return (401, new { message = "The access token is not valid." });
                var code = Json.Deserialize<Dictionary<string, object>>(body).TryGetValue("AccountCode", out var value) ? value as string : null;
                var info = code != null && _clients.TryGetValue(code, out var client)
                    ? new { IsValid = true, Sso = (bool)client["sso"], Message = (string)null }
                    : new { IsValid = false, Sso = false, Message = "Unknown Client ID" };
                // The host API answers a JSON string that holds the serialized server info.
                return (200, Json.Serialize(info));
            }

            var segments = path.Split('/');
            if (request.HttpMethod == "GET" && segments.Length == 4 && segments[1] == "client-setup" && segments[3] == "has-mfa")
            {
                return _clients.TryGetValue(segments[2], out var client)
                    ? (200, client["hasMfa"])
                    : (404, new { message = "Unknown client." });
            }

            if (request.HttpMethod == "GET" && path == "/accesstoken")
            {
                var clientId = request.QueryString["clientId"];
                if (clientId == null || !_clients.ContainsKey(clientId) || !IsOwnToken(request.QueryString["idToken"], clientId))
                    return (401, new { error = "invalid_token" });
                return (200, new Dictionary<string, object> { ["access_token"] = NewSecret() });
            }

            if (request.HttpMethod == "POST" && path == "/token")
            {
                var form = HttpUtility.ParseQueryString(body);
                var clientId = form["client_id"];
                var refreshToken = form["refresh_token"] ?? string.Empty;
                if (form["grant_type"] != "refresh_token" ||
                    !_refreshTokens.TryGetValue(refreshToken, out var owner) || owner != clientId)
                    return (400, new { error = "invalid_grant" });
                _refreshTokens.Remove(refreshToken);
                var newRefreshToken = NewSecret();
                _refreshTokens[newRefreshToken] = clientId;
                return (200, new Dictionary<string, object>
                {
                    ["access_token"] = NewSecret(),
                    ["refresh_token"] = newRefreshToken,
                    ["id_token"] = NewIdToken(clientId)
                });
            }

            return (404, new { message = "Not found." });
        }

        private static string NewSecret() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// An HS256 JSON web token for the client that expires in an hour.
        /// </summary>
        private string NewIdToken(string clientId)
        {
            var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var unsigned = Base64Url(Json.Serialize(new { alg = "HS256", typ = "JWT" })) + "." +
                           Base64Url(Json.Serialize(new { sub = clientId, aud = clientId, exp = expires }));
            return unsigned + "." + Sign(unsigned);
        }

        private bool IsOwnToken(string token, string clientId)
        {
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2]) return false;
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(
                parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
            return (string)Json.Deserialize<Dictionary<string, object>>(payload)["aud"] == clientId;
        }

        private string Sign(string unsigned)
        {
            using (var hmac = new HMACSHA256(_signingKey))
                return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
        }

        private static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
