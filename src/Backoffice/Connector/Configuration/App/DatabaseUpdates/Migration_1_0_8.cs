/*
 * Describes schema version 1.0.8, whose Query records the version and then indexes
 * bLoyalCartLineDiscounts for lookups by cart and by line.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_0_8 : Migration
    {
        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 8);";
        /// <summary>
        /// The clustered index is dropped whenever present and built again, so every run leaves it
        /// keyed on CartUid, then DiscountSequenceNumber descending. The nonclustered index is
        /// created only if missing. Its INCLUDE columns let queries filtering on LineExternalId and
        /// IsOrderDiscount read Discount and both codes from the index alone.
        /// </summary>
        private string AddIndexesTobLoyalCartLineDiscounts = @"

IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.bLoyalCartLineDiscounts') AND name = 'CIX_bLoyalCartLineDiscounts_CartUid')
    DROP INDEX CIX_bLoyalCartLineDiscounts_CartUid ON dbo.bLoyalCartLineDiscounts;

CREATE CLUSTERED INDEX CIX_bLoyalCartLineDiscounts_CartUid
    ON dbo.bLoyalCartLineDiscounts (CartUid, DiscountSequenceNumber DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.bLoyalCartLineDiscounts') AND name = 'IX_bLoyalCartLineDiscounts_LineExternalId')
    CREATE NONCLUSTERED INDEX IX_bLoyalCartLineDiscounts_LineExternalId
        ON dbo.bLoyalCartLineDiscounts (LineExternalId, IsOrderDiscount)
        INCLUDE (Discount, CounterpointDiscountCode, DiscountReasonCode);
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
            get { return 8; }
        }

        public override string Query
        {
            get { return MigrationQuery + AddIndexesTobLoyalCartLineDiscounts; }
        }
    }
}
