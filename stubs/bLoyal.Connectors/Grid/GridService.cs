// Stand-in for the loyalty service's client library.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace bLoyal.Connectors.Grid
{
    /// <summary>
    /// Calls of the grid API that authenticate with an access key.
    /// </summary>
    public class GridService
    {
        private readonly HttpClient _client;
        private readonly string _gridApiUrl;
        private readonly string _accessKey;

        public GridService(HttpClient client, string gridApiUrl, string accessKey)
        {
            _client = client;
            _gridApiUrl = gridApiUrl;
            _accessKey = accessKey;
        }

        public Task<ConnectorCheckinResponse> ConnectorCheckinAsync()
        {
            return ServiceApi.PostAsync<ConnectorCheckinResponse>(_client, Url("ConnectorCheckin"), null);
        }

        public Task<ContextInfo> GetConnectorContextInfoAsync()
        {
            return ServiceApi.GetAsync<ContextInfo>(_client, Url("ContextInfo"));
        }

        private string Url(string call)
        {
            return ServiceApi.Url(_gridApiUrl, "api/" + Uri.EscapeDataString(_accessKey ?? string.Empty) + "/" + call);
        }
    }
}
