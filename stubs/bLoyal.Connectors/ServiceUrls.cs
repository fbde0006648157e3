// Stand-in for the loyalty service's client library.
namespace bLoyal.Connectors
{
    /// <summary>
    /// The service addresses of one login domain.
    /// </summary>
    public class ServiceUrls
    {
        public string GridApiUrl { get; set; }
    }
}
