// Stand-in for the loyalty service's client library.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace bLoyal.Commands
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandStatus
    {
        Pending,
        Processing,
        Succeeded,
        Failed,
        Reversed
    }
}
