// Stand-in for the loyalty service's client library.
using System;

namespace bLoyal.Connectors.Grid
{
    public class ConnectorCheckinResponse
    {
        public DateTime? NextSyncTime { get; set; }
    }
}
