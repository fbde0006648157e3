// Stand-in for the loyalty service's client library.
using bLoyal.Commands;

namespace bLoyal.Connectors
{
    /// <summary>
    /// A provisioning session: the page that completes it and, once it has succeeded, the new keys.
    /// </summary>
    public class ProvisionSession
    {
        public string ProvisionSessionKey { get; set; }
        public string ProvisionSnippetUrl { get; set; }
        public CommandStatus Status { get; set; }
        public string StatusMessage { get; set; }
        public string ApiKey { get; set; }
        public string AccessKey { get; set; }
    }
}
