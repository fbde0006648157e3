// Stand-in for the loyalty service's client library.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace bLoyal.Connectors
{
    public static class bLoyalService
    {
        /// <summary>
        /// Asks the domain service at domainUrl for the service addresses of a login domain.
        /// </summary>
        public static Task<ServiceUrls> GetServiceUrlsAsync(HttpClient client, string loginDomain, string domainUrl)
        {
            return ServiceApi.GetAsync<ServiceUrls>(client, ServiceApi.Url(domainUrl, "api/ServiceUrls?loginDomain=" + Uri.EscapeDataString(loginDomain ?? string.Empty)));
        }
    }
}
