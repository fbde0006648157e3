// Stand-in for the loyalty service's client library.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace bLoyal.Connectors
{
    /// <summary>
    /// Opens provisioning sessions at the domain service and reads their status.
    /// </summary>
    public class ProvisioningService
    {
        private readonly HttpClient _client;
        private readonly string _domainUrl;

        public ProvisioningService(HttpClient client, string domainUrl)
        {
            _client = client;
            _domainUrl = domainUrl;
        }

        public Task<ProvisionSession> CreateProvisionSessionAsync(string loginDomain, string connectorKey)
        {
            return ServiceApi.PostAsync<ProvisionSession>(_client, ServiceApi.Url(_domainUrl, "api/ProvisionSessions"),
                new { LoginDomain = loginDomain, ConnectorKey = connectorKey });
        }

        public Task<ProvisionSession> GetProvisionSessionAsync(string provisionSessionKey)
        {
            return ServiceApi.GetAsync<ProvisionSession>(_client, ServiceApi.Url(_domainUrl, "api/ProvisionSessions/" + Uri.EscapeDataString(provisionSessionKey ?? string.Empty)));
        }
    }
}
