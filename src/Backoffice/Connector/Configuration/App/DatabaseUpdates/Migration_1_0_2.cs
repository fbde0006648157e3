/*
 * Adds a non-null integer FailureCount column, defaulting to 0, to bLoyalTransactions and
 * bLoyalVoidedTransactions, and records version 1.0.2 in bLoyalMigrations.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_0_2 : Migration
    {
        public override int Major {  get {  return 1; } }
        public override int Minor { get { return 0; } }
        public override int Revision { get { return 2; } }
        /// <summary>
        /// Runs the version row insert first, then both column additions. Each addition checks
        /// INFORMATION_SCHEMA first, so running it again skips a column that already exists.
        /// </summary>
        public override string Query { get { return MigrationQuery + AddFailureCountToTransactions + AddFailureCountToVoidedTransactions; } }

        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 2);";

        private string AddFailureCountToTransactions = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalTransactions' AND COLUMN_NAME = 'FailureCount')
BEGIN
  ALTER TABLE bLoyalTransactions ADD FailureCount int not null default 0;
END
GO

";

        private string AddFailureCountToVoidedTransactions = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalVoidedTransactions' AND COLUMN_NAME = 'FailureCount')
BEGIN
  ALTER TABLE bLoyalVoidedTransactions ADD FailureCount int not null default 0;
END
GO

";
    }
}
