// Stand-in for hammer_service.exe, the company's Windows service that makes the tunnel, which
// can't be had and is not rebuilt: a plain HTTP server on 127.0.0.1 that keeps the state that the
// app reads and sets (connected to a node since when, global routing, the SOCKS ports). It makes
// no tunnel.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LocalService;

public sealed class VpnServiceStandIn : IAsyncDisposable
{
    public record Node(string IDName, string Host, int Port);

    public record Request(Node Node, int Socks5Port, int Socks4Port, bool Enabled);

    readonly WebApplication app;
    string state = "Disconnected";
    DateTimeOffset? since;
    bool globalRouting;
    int socks5Port = 1080;
    int socks4Port = 1081;

    public int Port => new Uri(app.Urls.First()).Port;

    /// <summary>
    /// Takes the command line: --port (33333 when absent).
    /// </summary>
    public VpnServiceStandIn(params string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "33333"}");
        app = builder.Build();

        app.MapGet("/state", State);
        app.MapPost("/connect", (Request r) =>
        {
            if (r.Node?.Host == null || !SetPorts(r)) return Results.BadRequest();
            state = "Connected";
            since = DateTimeOffset.Now;
            Console.WriteLine($"Connected to {r.Node.IDName} ({r.Node.Host}:{r.Node.Port})");
            return State();
        });
        app.MapPost("/disconnect", () =>
        {
            state = "Disconnected";
            since = null;
            return State();
        });
        app.MapPost("/global-routing", (Request r) =>
        {
            globalRouting = r.Enabled;
            return State();
        });
        app.MapPost("/socks-ports", (Request r) => SetPorts(r) ? State() : Results.BadRequest());
    }

    public static Task Main(string[] args) => new VpnServiceStandIn(args).app.RunAsync();

    public Task StartAsync() => app.StartAsync();

    public ValueTask DisposeAsync() => app.DisposeAsync();

    /// <summary>
    /// A port outside 1-65535, or two equal ports, is refused.
    /// </summary>
    bool SetPorts(Request r)
    {
        if (r.Socks5Port < 1 || r.Socks5Port > 65535 || r.Socks4Port < 1 || r.Socks4Port > 65535 || r.Socks5Port == r.Socks4Port)
        {
            return false;
        }

        socks5Port = r.Socks5Port;
        socks4Port = r.Socks4Port;
        return true;
    }

    IResult State() => Results.Ok(new { state, since, globalRouting, socks5Port, socks4Port });
}
