/*
 * Brings a SQL Server database up to date by running each bundled Migration subclass whose version
 * is not yet recorded in the migrations table, and separately installs three user hook stored
 * procedures when they are missing. Update finds migrations by reflection and sorts them by Major,
 * Minor and Revision. It then reads the recorded versions, creating the table first if it is
 * absent. Each missing migration runs in its own transaction, split into batches. Every command
 * uses the one connection passed to the constructor, which the class never opens or closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class DatabaseUpdater
    {
        /// <summary>
        /// The connection is used as given, so it must already be open before BeginTransaction or
        /// ExecuteReader is called here.
        /// </summary>
        private SqlConnection _connection;

        public DatabaseUpdater(SqlConnection connection)
        {
            _connection = connection;
        }

        public void Update()
        {
            // Sorting is numeric, so 1.2.0 runs before 1.10.0, and migrations with equal versions
            // keep discovery order; ToList constructs every migration before any database work
            // starts.
            var serverMigrationsList = GetDatabaseMigrations()
                .OrderBy(m => m.Major)
                .ThenBy(m => m.Minor)
                .ThenBy(m => m.Revision)
                .ToList();

            var existingMigrations = GetExistingDatabaseVersions();

            UpdateDatabaseWithMissingMigrations(serverMigrationsList, existingMigrations);
        }

        /// <summary>
        /// Returns true when at least one of the three hook procedures already existed, even if
        /// others had to be created; false means all three were created by this call.
        /// </summary>
        public bool DoesCounterpointStoredProceduresExist()
        {
            bool existsStoredProcs = false;
            try
            {
                var queriesAndInitializations = GetCPCheckUserStoredProceduresQuery();

                // Existence checks and creations share one transaction, so a failed CREATE leaves
                // none of the hook procedures installed: the transaction is rolled back as it is disposed.
                using (var transaction = _connection.BeginTransaction())
                {
                    foreach (var item in queriesAndInitializations)
                    {
                        bool doesExist = false;
                        SqlCommand checkExists = new SqlCommand(item.Item1, _connection, transaction);

                        using (SqlDataReader reader = checkExists.ExecuteReader())
                        {
                            // Any row returned from sys.objects means the procedure is present.
                            while (reader.Read())
                            {
                                doesExist = true;
                                existsStoredProcs = true;
                            }
                        }

                        if (!doesExist)
                        {
                            // Each CREATE PROCEDURE script runs as its own command because SQL
                            // Server requires CREATE PROCEDURE to be the first statement of its
                            // batch.
                            var initialization = new SqlCommand(item.Item2, _connection, transaction);
                            initialization.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return existsStoredProcs;
        }

        private void UpdateDatabaseWithMissingMigrations(List<Migration> migrationsList, List<DatabaseVersion> existingVersions)
        {
            // Only the bundled migrations whose version is not yet recorded in bLoyalMigrations
            // are committed; each script records its own version.
            foreach (Migration migration in migrationsList)
            {
                if (!existingVersions.Any(v => v.Major == migration.Major && v.Minor == migration.Minor && v.Revision == migration.Revision))
                    CommitMigration(migration);
            }
        }

        private void CommitMigration(Migration migration)
        {
            try
            {
                // GO is a batch separator understood by client tools, not by SQL Server, so the
                // script is split on it; for example "A GO B GO" gives the batches "A " and " B ",
                // and the empty piece after the last GO is dropped.
                var queries = migration.Query.Split(new string[] { "GO" }, StringSplitOptions.RemoveEmptyEntries);
                // All batches of one migration share this transaction; if any batch throws, the
                // commit is never reached, the transaction is rolled back as it is disposed and the
                // exception propagates, which stops later migrations from running.
                using (var transaction = _connection.BeginTransaction())
                {
                    foreach (var query in queries)
                    {
                        var command = new SqlCommand(query, _connection, transaction);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private List<DatabaseVersion> GetExistingDatabaseVersions()
        {
            List<DatabaseVersion> existingVersions = new List<DatabaseVersion>();

            CheckMigrationTable();

            var query = new SqlCommand("Select Major, Minor, Revision, Updated from bLoyalMigrations order by Major, Minor, Revision", _connection);

            using (var reader = query.ExecuteReader())
            {
                while (reader.Read())
                {
                    existingVersions.Add(new DatabaseVersion
                    {
                        Major = reader.GetOrdinalInt32("Major"),
                        Minor = reader.GetOrdinalInt32("Minor"),
                        Revision = reader.GetOrdinalInt32("Revision"),
                        Updated = reader.GetOrdinalDateTime("Updated")
                    });
                }
            }
            return existingVersions;
        }

        private void CheckMigrationTable()
        {
            // The lookup is by name, so the table is created only on a run that finds it absent,
            // and later runs skip creation.
            var query = new SqlCommand("Select Count(*) from sys.tables where name = 'bloyalMigrations'", _connection);
            var result = Convert.ToInt32(query.ExecuteScalar());
            if (result == 0)
            {
                CreateMigrationTable();
            }
        }

        private void CreateMigrationTable()
        {
            // Minor and Revision default to 0 and Updated to the server's current time, so an
            // inserted row needs to supply only Major.
            var query = new SqlCommand("Create Table bLoyalMigrations (Major int not null, Minor int not null default 0, Revision int not null default 0,  Updated DateTime2 not null default GETDATE())", _connection);
            query.ExecuteNonQuery();
        }

        public IEnumerable<Migration> GetDatabaseMigrations()
        {
            // Every type in Migration's own assembly that derives from it, directly or indirectly,
            // is created through its parameterless constructor; the query is lazy, so construction
            // happens only when the caller enumerates it.
            return typeof(Migration).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Migration)))
                .Select(t => Activator.CreateInstance(t)).Cast<Migration>();
        }

        /// <summary>
        /// Creates a hook procedure that passes the document ID and action unchanged to a procedure
        /// of matching name; the types T_DOC_ID and T_FLG must already exist in the target
        /// database, and the $ prefix has no placeholders, so the text is used as written.
        /// </summary>
        private string UserBeforeCommitStoredProcedure { get => $@"
CREATE PROCEDURE [dbo].[USER_BEFORE_PS_TE_COMMIT_DOC]
@DocID T_DOC_ID,
@DocAction  T_FLG


AS
BEGIN
	exec bLoyal_BEFORE_PS_TE_COMMIT_DOC @DocID, @DocAction;
End";
        }

        private string UserAfterCommitStoredProcedure { get => $@"
CREATE PROCEDURE [dbo].[USER_AFTER_PS_TE_COMMIT_DOC]
@DocID T_DOC_ID,
@DocAction  T_FLG


AS
BEGIN
	exec bloyal_AFTER_PS_TE_COMMIT_DOC @DocID, @DocAction;
End";
        }
        private string UserAfterUncommitStoredProcedure { get => $@"
CREATE PROCEDURE [dbo].[USER_AFTER_PS_TE_UNCOMMIT_DOC]
@DocID T_DOC_ID,
@DocAction  T_FLG


AS
BEGIN
	exec bloyal_AFTER_PS_TE_UNCOMMIT_DOC @DocID, @DocAction;
End";
        }


        /// <summary>
        /// Item1 of each pair is the existence query for one procedure and Item2 is the script that
        /// creates it; the pairs are processed in this order.
        /// </summary>
        private List<(string, string)> GetCPCheckUserStoredProceduresQuery()
        {
            return new List<(string, string)>
            {
                ("(Select * FROM sys.objects WHERE type = 'P' AND name = 'USER_BEFORE_PS_TE_COMMIT_DOC')", UserBeforeCommitStoredProcedure),
                ("(Select * FROM sys.objects WHERE type = 'P' AND name = 'USER_AFTER_PS_TE_COMMIT_DOC')", UserAfterCommitStoredProcedure),
                ("(Select * FROM sys.objects WHERE type = 'P' AND name = 'USER_AFTER_PS_TE_UNCOMMIT_DOC')", UserAfterUncommitStoredProcedure),
            };
        }
    }
}
