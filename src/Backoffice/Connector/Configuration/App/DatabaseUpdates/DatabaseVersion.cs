using System;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// One row of bLoyalMigrations.
    /// </summary>
    public class DatabaseVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Revision { get; set; }
        public DateTime Updated { get; set; }
    }
}
