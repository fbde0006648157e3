/*
 * Checks the migration list that DatabaseUpdater.GetDatabaseMigrations builds, with the updater
 * given a null connection, so listing needs no database. One test compares the set of versions
 * with a fixed list, so a migration added, lost or listed twice makes it fail. The other reads
 * each migration's SQL to see that it records exactly its own version in bLoyalMigrations.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Backoffice.Connector.Configuration.App.DatabaseUpdates;
using Xunit;

namespace HQ.Connector.Configuration.App.Tests
{
    public class DatabaseUpdaterTests
    {
        [Fact]
        public void GetDatabaseMigrations_GivesEveryMigrationOnce()
        {
            // Versions are joined as Major.Minor.Revision text and sorted as strings, so 1.1.10
            // comes before 1.1.5. Assert.Equal then compares the arrays element by element, which
            // catches duplicates as well as gaps.
            var versions = new DatabaseUpdater(null).GetDatabaseMigrations()
                .Select(m => $"{m.Major}.{m.Minor}.{m.Revision}")
                .OrderBy(v => v)
                .ToArray();

            Assert.Equal(AllVersions(), versions);
        }

        /// <summary>The versions of the 16 bundled migrations, in text order.</summary>
        internal static string[] AllVersions()
        {
            // A new migration must be added here at its string-sorted position, or the comparison
            // fails.
            return new[]
            {
                "1.0.0", "1.0.1", "1.0.2", "1.0.3", "1.0.4", "1.0.5", "1.0.6", "1.0.7", "1.0.8", "1.0.9",
                "1.1.10", "1.1.5", "1.1.6", "1.1.7", "1.1.8", "1.1.9"
            };
        }

        [Fact]
        public void EachMigrationRecordsItsOwnVersion()
        {
            // The pattern needs exactly the spacing shown but ignores letter case. For migration
            // 1.1.10, the query must contain one match ending in Values (1, 1, 10).
            var insert = new Regex(@"Insert bLoyalMigrations \(Major, Minor, Revision\) Values \((\d+), (\d+), (\d+)\)", RegexOptions.IgnoreCase);
            foreach (var migration in new DatabaseUpdater(null).GetDatabaseMigrations())
            {
                var recorded = insert.Matches(migration.Query).Cast<Match>()
                    .Select(m => $"{m.Groups[1].Value}.{m.Groups[2].Value}.{m.Groups[3].Value}")
                    .ToArray();

                // Comparing with a one-element array fails both when the insert is missing and
                // when a query records a second version.
                Assert.Equal(new[] { $"{migration.Major}.{migration.Minor}.{migration.Revision}" }, recorded);
            }
        }
    }
}
