// Stand-in for the loyalty service (service URLs, key dispenser, context, check-in and
// provisioning): a plain HTTP server on 127.0.0.1 that answers the calls of the client library
// in stubs/bLoyal.Connectors. Its login domains, their API keys and key types and the connector
// keys it knows come from a small data file (logindomains.json). The access keys and API keys it
// issues are kept in a keys file, when one is given, so that they stay valid after a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyService
{
    public class LoyaltyServiceStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _connectorKeys;
        private readonly List<LoginDomain> _loginDomains;
        private readonly Dictionary<string, LoginDomain> _accessKeys = new Dictionary<string, LoginDomain>();
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();
        private readonly object _sync = new object();
        private readonly string _keysFile;

        public LoyaltyServiceStandIn(int port, string dataFile, string keysFile = null)
        {
            var data = JObject.Parse(File.ReadAllText(dataFile));
            _connectorKeys = new HashSet<string>(data["ConnectorKeys"].ToObject<string[]>());
            _loginDomains = data["LoginDomains"].ToObject<List<LoginDomain>>();
            _keysFile = keysFile;
            if (_keysFile != null && File.Exists(_keysFile))
            {
                var keys = JObject.Parse(File.ReadAllText(_keysFile));
                foreach (var apiKey in keys["ApiKeys"].ToObject<Dictionary<string, string>>())
                    Find(apiKey.Value)?.ApiKeys.Add(apiKey.Key);
                foreach (var accessKey in keys["AccessKeys"].ToObject<Dictionary<string, string>>())
                    if (Find(accessKey.Value) is LoginDomain domain)
                        _accessKeys[accessKey.Key] = domain;
            }
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            JObject body = null;
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

            object answer;
            lock (_sync)
            {
                answer = Answer(request.HttpMethod, path, request.QueryString, body);
                SaveKeys();
            }

            var response = context.Response;
            byte[] bytes;
            if (answer is Refusal refusal)
            {
                response.StatusCode = refusal.Status;
                bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { refusal.Message, Code = refusal.Status }));
                response.ContentType = "application/json";
            }
            else if (answer is string page)
            {
                bytes = Encoding.UTF8.GetBytes(page);
                response.ContentType = "text/html";
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                response.ContentType = "application/json";
            }
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Answer(string method, string[] path, System.Collections.Specialized.NameValueCollection query, JObject body)
        {
            // GET api/ServiceUrls?loginDomain=..
            if (method == "GET" && Is(path, "api", "ServiceUrls"))
            {
                var domain = Find(query["loginDomain"]);
                if (domain == null)
                    return new Refusal(404, $"Login domain '{query["loginDomain"]}' not found.");
                return new { GridApiUrl = BaseUrl + "grid/" };
            }
            // POST grid/api/KeyDispenser {LoginDomain, ConnectorKey, ApiKey}
            if (method == "POST" && Is(path, "grid", "api", "KeyDispenser"))
            {
                if (!_connectorKeys.Contains((string)body?["ConnectorKey"] ?? string.Empty))
                    return new Refusal(401, "Connector key is not valid.");
                var domain = Find((string)body["LoginDomain"]);
                var apiKey = (string)body["ApiKey"];
                if (domain == null || !domain.ApiKeys.Contains(apiKey ?? string.Empty))
                    return new Refusal(401, $"API key is not valid for login domain '{body["LoginDomain"]}'.");
                return new { AccessKey = Issue(domain) };
            }
            // GET grid/api/{accessKey}/ContextInfo, POST grid/api/{accessKey}/ConnectorCheckin
            if (path.Length == 4 && Is(path, "grid", "api"))
            {
                if (!_accessKeys.TryGetValue(path[2], out var domain))
                    return new Refusal(401, "Access key is not valid.");
                if (method == "GET" && path[3] == "ContextInfo")
                    return new { LoginDomain = domain.Name, domain.KeyType };
                if (method == "POST" && path[3] == "ConnectorCheckin")
                    return new { NextSyncTime = DateTime.UtcNow.AddMinutes(5) };
            }
            // POST api/ProvisionSessions {LoginDomain, ConnectorKey}
            if (method == "POST" && Is(path, "api", "ProvisionSessions") && path.Length == 2)
            {
                if (!_connectorKeys.Contains((string)body?["ConnectorKey"] ?? string.Empty))
                    return new Refusal(401, "Connector key is not valid.");
                var domain = Find((string)body["LoginDomain"]);
                if (domain == null)
                    return new Refusal(404, $"Login domain '{body["LoginDomain"]}' not found.");
                var key = Guid.NewGuid().ToString("N");
                var session = new JObject
                {
                    ["ProvisionSessionKey"] = key,
                    ["ProvisionSnippetUrl"] = BaseUrl + "provision",
                    ["Status"] = "Pending",
                    ["StatusMessage"] = "Waiting for the provisioning page to be completed.",
                    ["LoginDomain"] = domain.Name
                };
                _sessions[key] = session;
                Console.WriteLine($"Provisioning page: {BaseUrl}provision?provisionSessionKey={key}");
                return session;
            }
            // GET api/ProvisionSessions/{key}
            if (method == "GET" && Is(path, "api", "ProvisionSessions") && path.Length == 3)
            {
                return _sessions.TryGetValue(path[2], out var session) ? (object)session : new Refusal(404, "Provision session not found.");
            }
            // GET provision?provisionSessionKey=.. : the page that completes a session.
            if (method == "GET" && Is(path, "provision"))
            {
                if (!_sessions.TryGetValue(query["provisionSessionKey"] ?? string.Empty, out var session))
                    return new Refusal(404, "Provision session not found.");
                if ((string)session["Status"] == "Pending")
                {
                    var domain = Find((string)session["LoginDomain"]);
                    var apiKey = Guid.NewGuid().ToString("N");
                    domain.ApiKeys.Add(apiKey);
                    session["Status"] = "Succeeded";
                    session["StatusMessage"] = "Store and device provisioned.";
                    session["ApiKey"] = apiKey;
                    session["AccessKey"] = Issue(domain);
                }
                return "<html><body>Provisioning completed. You can close this page.</body></html>";
            }
            return new Refusal(404, "Not found.");
        }

        private void SaveKeys()
        {
            if (_keysFile == null)
                return;
            File.WriteAllText(_keysFile, JsonConvert.SerializeObject(new
            {
                ApiKeys = _loginDomains.SelectMany(d => d.ApiKeys.Select(k => new { Key = k, d.Name })).ToDictionary(k => k.Key, k => k.Name),
                AccessKeys = _accessKeys.ToDictionary(k => k.Key, k => k.Value.Name)
            }));
        }

        private static bool Is(string[] path, params string[] start)
        {
            return path.Length >= start.Length && start.Select((s, i) => string.Equals(path[i], s, StringComparison.OrdinalIgnoreCase)).All(b => b);
        }

        private LoginDomain Find(string name)
        {
            return _loginDomains.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private string Issue(LoginDomain domain)
        {
            var accessKey = Guid.NewGuid().ToString("N");
            _accessKeys[accessKey] = domain;
            return accessKey;
        }

        private class LoginDomain
        {
            [JsonProperty("LoginDomain")]
            public string Name { get; set; }
            public string KeyType { get; set; }
            [JsonProperty("ApiKey")]
            private string ApiKey { set { ApiKeys.Add(value); } }
            [JsonIgnore]
            public HashSet<string> ApiKeys { get; } = new HashSet<string>();
        }

        private class Refusal
        {
            public Refusal(int status, string message)
            {
                Status = status;
                Message = message;
            }

            public int Status { get; }
            public string Message { get; }
        }
    }
}
