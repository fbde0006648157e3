// Stand-in for the loyalty service's client library.
namespace bLoyal.Connectors.Grid
{
    /// <summary>
    /// What an access key stands for: its login domain and the type of the API key it came from.
    /// </summary>
    public class ContextInfo
    {
        public string LoginDomain { get; set; }
        public string KeyType { get; set; }
    }
}
