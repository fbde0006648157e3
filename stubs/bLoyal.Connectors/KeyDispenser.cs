// Stand-in for the loyalty service's client library.
using System.Net.Http;
using System.Threading.Tasks;

namespace bLoyal.Connectors
{
    /// <summary>
    /// Hands out access keys of a login domain for a connector and that domain's API key.
    /// </summary>
    public class KeyDispenser
    {
        private readonly HttpClient _client;
        private readonly string _loginDomain;
        private readonly string _gridApiUrl;

        public KeyDispenser(HttpClient client, string loginDomain, string gridApiUrl)
        {
            _client = client;
            _loginDomain = loginDomain;
            _gridApiUrl = gridApiUrl;
        }

        public async Task<string> GetAccessKeyAsync(string connectorKey, string apiKey)
        {
            var answer = await ServiceApi.PostAsync<AccessKeyAnswer>(_client, ServiceApi.Url(_gridApiUrl, "api/KeyDispenser"),
                new { LoginDomain = _loginDomain, ConnectorKey = connectorKey, ApiKey = apiKey }).ConfigureAwait(false);
            return answer?.AccessKey;
        }

        private class AccessKeyAnswer
        {
            public string AccessKey { get; set; }
        }
    }
}
