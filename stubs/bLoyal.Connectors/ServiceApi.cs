// Stand-in for the loyalty service's client library: the HTTP and JSON plumbing its classes share.
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace bLoyal.Connectors
{
    internal static class ServiceApi
    {
        public static string Url(string baseUrl, string path)
        {
            return baseUrl.TrimEnd('/') + "/" + path;
        }

        public static async Task<T> GetAsync<T>(HttpClient client, string url)
        {
            return await ReadAsync<T>(await client.GetAsync(url).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public static async Task<T> PostAsync<T>(HttpClient client, string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body ?? new object()), Encoding.UTF8, "application/json");
            return await ReadAsync<T>(await client.PostAsync(url, content).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a success as T; any other answer throws ApiException with the service's message.
        /// </summary>
        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string message = null;
                try
                {
                    message = (string)JObject.Parse(text)["Message"];
                }
                catch (JsonException)
                {
                }
                throw new ApiException((int)response.StatusCode, message ?? response.ReasonPhrase);
            }
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
