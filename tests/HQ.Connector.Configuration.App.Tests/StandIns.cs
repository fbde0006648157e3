using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LoyaltyService;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HQ.Connector.Configuration.App.Tests
{
    /// <summary>
    /// The stand-ins that the tests talk to, on free ports of 127.0.0.1.
    /// </summary>
    internal static class StandIns
    {
        private static readonly Lazy<LoyaltyServiceStandIn> Loyalty = new Lazy<LoyaltyServiceStandIn>(() =>
        {
            var service = new LoyaltyServiceStandIn(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logindomains.json"));
            service.Start();
            return service;
        });

        /// <summary>The seed script's login for SQL Server Authentication.</summary>
        public const string SqlUser = "sa", SqlPassword = "Store#2026";

        /// <summary>A new SQL Server stand-in holding the seed script's STORE database, for one test.</summary>
        public static TdsServer SqlServer()
        {
            var server = new TdsServer(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.sql"), null);
            server.Start();
            return server;
        }

        public static string DataSource(TdsServer server) => "127.0.0.1," + server.Port;

        public static string ConnectionString(TdsServer server, string password = SqlPassword) =>
            $"Data Source={DataSource(server)};Initial Catalog=STORE;User ID={SqlUser};Password={password}";

        /// <summary>Runs one statement on the stand-in's STORE database through a new connection.</summary>
        public static void Execute(TdsServer server, string statement)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection(ConnectionString(server)))
            using (var command = new System.Data.SqlClient.SqlCommand(statement, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The Domain URL that points the window at the loyalty service stand-in.</summary>
        public static string LoyaltyUrl => Loyalty.Value.BaseUrl.TrimEnd('/');

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
