/*
 * Describes schema update 1.1.10: its version numbers and a SQL script that records that version
 * in bLoyalMigrations and adds nullable columns to the enabled-stations and configuration tables.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_1_10 : Migration
    {
        public override int Major => 1;
        public override int Minor => 1;
        public override int Revision => 10;
        /// <summary>
        /// The version insert comes first, then the station columns, then the configuration
        /// columns; each script opens with GO, so the insert sits in its own batch.
        /// </summary>
        public override string Query => "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 1, 10);" + AddRegistrationColumnsToEnabledStations + AddServiceUrlColumnsToConfiguration;

        /// <summary>
        /// Each ALTER runs only when COL_LENGTH returns NULL for a missing column, so an existing
        /// column is skipped instead of raising an error.
        /// </summary>
        private string AddRegistrationColumnsToEnabledStations = @"
GO

IF COL_LENGTH('dbo.bLoyalEnabledStations', 'RegisteredVersion') IS NULL
    ALTER TABLE dbo.bLoyalEnabledStations ADD RegisteredVersion varchar(45) NULL;
GO

IF COL_LENGTH('dbo.bLoyalEnabledStations', 'RegisteredUtc') IS NULL
    ALTER TABLE dbo.bLoyalEnabledStations ADD RegisteredUtc datetime2(3) NULL;
GO

IF COL_LENGTH('dbo.bLoyalEnabledStations', 'RetryAfterUtc') IS NULL
    ALTER TABLE dbo.bLoyalEnabledStations ADD RetryAfterUtc datetime2(3) NULL;
GO
";

        /// <summary>
        /// GO is a client batch separator rather than T-SQL, so this text must be split on it
        /// before execution.
        /// </summary>
        private string AddServiceUrlColumnsToConfiguration = @"
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'ServiceUrlsFetchedFor') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD ServiceUrlsFetchedFor varchar(450) NULL;
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'ServiceUrlsFetchedUtc') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD ServiceUrlsFetchedUtc datetime2(3) NULL;
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'LoyaltyEngineApiUrl') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD LoyaltyEngineApiUrl varchar(450) NULL;
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'POSSnippetsUrl') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD POSSnippetsUrl varchar(450) NULL;
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'PaymentApiUrl') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD PaymentApiUrl varchar(450) NULL;
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'LoggingApiUrl') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD LoggingApiUrl varchar(450) NULL;
GO
";
    }
}
