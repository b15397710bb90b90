/*
 * Starts an AccountServer on a free loopback port, and makes a URL on which nothing listens. Tests
 * run one at a time because APIServer and VPNApp are static and shared.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ApiServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VPN.Tests;

static class StandIns
{
    public static async Task<AccountServer> StartAccountServer(params string[] args)
    {
        // Port 0 lets the system pick a free port, which server.Url then gives back.
        var server = new AccountServer([.. args, "--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return server;
    }

    /// <summary>
    /// A loopback URL on which nothing listens.
    /// </summary>
    public static string DeadUrl()
    {
        // Binding port 0 finds a free port, and Stop frees it again before the URL is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
