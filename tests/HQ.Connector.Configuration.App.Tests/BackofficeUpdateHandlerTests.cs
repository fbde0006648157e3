/*
 * Checks BackofficeUpdateHandler.Update against the SQL Server database that StandIns.SqlServer
 * provides. Update reports success as an empty string and failure as the server's error text, so
 * it never has to throw for the tests to see either outcome. Each test opens its own connection
 * and prepares the database with raw SQL through Execute. It then runs Update once and reads
 * procedure definitions back through sql.Server to see what Update created and what it left alone.
 */
using System.Data.SqlClient;
using Backoffice.Connector.Configuration.App;
using HQ.Connector.Configuration.App.Helper;
using Xunit;

namespace HQ.Connector.Configuration.App.Tests
{
    public class BackofficeUpdateHandlerTests
    {
        /// <summary>
        /// Runs one statement on a connection that is already open and discards the affected-row
        /// count, so both tests call Open before their first Execute.
        /// </summary>
        private static void Execute(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        [Fact]
        public void Update_KeepsAHookProcedureThatAlreadyExists_AndCreatesTheOthers()
        {
            using (var sql = StandIns.SqlServer())
            using (var connection = new SqlConnection(StandIns.ConnectionString(sql)))
            {
                connection.Open();
                // This hook only compiles if the database already defines the T_DOC_ID and T_FLG
                // types. Its body does nothing, so any change Update made to it would show in its
                // definition.
                const string ownHook = "CREATE PROCEDURE [dbo].[USER_AFTER_PS_TE_COMMIT_DOC] @DocID T_DOC_ID, @DocAction T_FLG AS BEGIN RETURN END";
                Execute(connection, ownHook);

                Assert.Equal(string.Empty, new BackofficeUpdateHandler(connection, new ConfigurationRepository()).Update());

                // The hook was created through the connection but is read back from STORE, so this
                // test relies on the connection string opening that database.
                var store = sql.Server.Databases["STORE"];
                // Comparing the whole definition proves the existing procedure was left exactly as
                // written, rather than dropped and recreated with the bLoyal call.
                Assert.Equal(ownHook, store.Object("USER_AFTER_PS_TE_COMMIT_DOC", "P").Definition);
                // The two hooks that did not exist must now call their procedures. The match is
                // case-sensitive, so the lower-case bloyal prefix in the next check is the exact
                // text Update must write.
                Assert.Contains("exec bLoyal_BEFORE_PS_TE_COMMIT_DOC", store.Object("USER_BEFORE_PS_TE_COMMIT_DOC", "P").Definition);
                Assert.Contains("exec bloyal_AFTER_PS_TE_UNCOMMIT_DOC", store.Object("USER_AFTER_PS_TE_UNCOMMIT_DOC", "P").Definition);
            }
        }

        [Fact]
        public void Update_OnADatabaseThatLacksAStoreTable_ReturnsTheServersError()
        {
            using (var sql = StandIns.SqlServer())
            using (var connection = new SqlConnection(StandIns.ConnectionString(sql)))
            {
                connection.Open();
                // Dropping this table makes Update's script fail on the server, which drives
                // Update down its error path.
                Execute(connection, "DROP TABLE PS_LWY_HIST_EXT");

                var result = new BackofficeUpdateHandler(connection, new ConfigurationRepository()).Update();

                // Update returns the server's message instead of throwing. StartsWith allows for
                // any further text after that message.
                Assert.StartsWith("Cannot find the object \"PS_LWY_HIST_EXT\" because it does not exist or you do not have permissions.", result);
            }
        }
    }
}
