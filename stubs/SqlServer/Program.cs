// Stand-in for SQL Server: starts the TDS server. Arguments: [port] [seed script] [state file].
using System;
using System.IO;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The default port is 14330 here, where SQL Server's default instance uses 1433.
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.sql");
            string state = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "sqlserver-standin-state.txt");
            using (var server = new TdsServer(port, seed, state))
            {
                server.Start();
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}; its databases are described in {state}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
