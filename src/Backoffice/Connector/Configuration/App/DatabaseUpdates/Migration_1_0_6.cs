/*
 * Describes schema version 1.0.6: its Query records the version in bLoyalMigrations, then adds a
 * clustered index on the Created column of bLoyalTransactionGiftAndLoyalty.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_0_6 : Migration
    {
        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 6);";
        /// <summary>
        /// The sys.indexes check skips creation when an index of that name already exists on the
        /// table, so running the script a second time does not fail on a duplicate index.
        /// </summary>
        private string AddClusteredIndexTobLoyalTransactionGiftAndLoyalty = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'CIX_bLoyalTransactionGiftAndLoyalty_Created'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactionGiftAndLoyalty')
)
    CREATE CLUSTERED INDEX CIX_bLoyalTransactionGiftAndLoyalty_Created
        ON dbo.bLoyalTransactionGiftAndLoyalty (Created);
GO
";

        public override int Major
        {
            get { return 1; }
        }

        public override int Minor
        {
            get { return 0; }
        }

        public override int Revision
        {
            get { return 6; }
        }

        public override string Query
        {
            get { return MigrationQuery + AddClusteredIndexTobLoyalTransactionGiftAndLoyalty; }
        }
    }
}
