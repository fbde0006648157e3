namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// One database version step: the version it records in bLoyalMigrations and the script,
    /// split by GO, that DatabaseUpdater runs.
    /// </summary>
    public abstract class Migration
    {
        public abstract int Major { get; }
        public abstract int Minor { get; }
        public abstract int Revision { get; }
        public abstract string Query { get; }
    }
}
