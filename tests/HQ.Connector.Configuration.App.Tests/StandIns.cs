using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LoyaltyService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HQ.Connector.Configuration.App.Tests
{
    /// <summary>
    /// The stand-ins that the window's tests talk to, started once on free ports of 127.0.0.1.
    /// </summary>
    internal static class StandIns
    {
        private static readonly Lazy<LoyaltyServiceStandIn> Loyalty = new Lazy<LoyaltyServiceStandIn>(() =>
        {
            var service = new LoyaltyServiceStandIn(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logindomains.json"));
            service.Start();
            return service;
        });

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
