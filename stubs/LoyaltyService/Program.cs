// Stand-in for the loyalty service: starts the HTTP server. Arguments: [port] [data file] [keys file].
using System;
using System.IO;
using System.Threading;

namespace LoyaltyService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5100;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logindomains.json");
            string keysFile = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "loyalty-service-standin-keys.json");
            using (var service = new LoyaltyServiceStandIn(port, dataFile, keysFile))
            {
                service.Start();
                Console.WriteLine($"Loyalty service stand-in listening on {service.BaseUrl}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
