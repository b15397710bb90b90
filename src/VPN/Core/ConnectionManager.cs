using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VPN.API;

namespace VPN.Core;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
}

/// <summary>
/// Talks to the local VPN service (on 127.0.0.1 at the port that VPNApp.Start got), which makes
/// the tunnel, and keeps the state that it last reported.
/// </summary>
public class ConnectionManager
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    readonly HttpClient service;
    readonly SettingsManager settings;

    record ServiceState(ConnectionState State, DateTime? Since, bool GlobalRouting);

    public VpnNode SelectedNode { get; private set; }
    public ConnectionState State { get; private set; }
    public bool IsConnected => State == ConnectionState.Connected;
    public bool IsDisconnected => State == ConnectionState.Disconnected;
    public DateTime? ConnectionStartDate { get; private set; }
    public bool IsGlobalRoutingEnabled { get; private set; }

    public event Action<ConnectionState> ConnectionStateChanged;

    /// <summary>
    /// Raised each second while connected, with the connection's start date.
    /// </summary>
    public event Action<DateTime?> ConnectionTimeChanged;

    internal ConnectionManager(int localServicePort, SettingsManager settings)
    {
        service = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{localServicePort}/"), Timeout = TimeSpan.FromSeconds(30) };
        this.settings = settings;
    }

    public void SelectNode(VpnNode node)
    {
        SelectedNode = node;
    }

    public Task EnableGlobalRouting(bool enabled) => ExceptionManager.CaptureAsync(() => Post("global-routing", new { enabled }));

    /// <summary>
    /// False when the service refuses the ports; the ports are saved once it takes them.
    /// </summary>
    public async Task<bool> SetSOCKSPorts(int socks5Port, int socks4Port)
    {
        if (!await Post("socks-ports", new { socks5Port, socks4Port }))
        {
            return false;
        }

        settings.LocalSOCKS5Port = socks5Port;
        settings.LocalSOCKS4Port = socks4Port;
        settings.Save();
        return true;
    }

    internal async Task ReadState()
    {
        Apply(await service.GetFromJsonAsync<ServiceState>("state", Json));
    }

    internal async Task Connect()
    {
        await Post("connect", new { node = SelectedNode, socks5Port = settings.LocalSOCKS5Port, socks4Port = settings.LocalSOCKS4Port }, true);
    }

    internal async Task Disconnect()
    {
        await Post("disconnect", new { }, true);
    }

    internal void RaiseConnectionStateChanged() => ConnectionStateChanged?.Invoke(State);

    internal void RaiseConnectionTimeChanged() => ConnectionTimeChanged?.Invoke(ConnectionStartDate);

    /// <summary>
    /// False when the service refuses the request, unless a refusal is to throw.
    /// </summary>
    async Task<bool> Post(string path, object body, bool throwWhenRefused = false)
    {
        var response = await service.PostAsJsonAsync(path, body, Json);
        if (response.StatusCode == HttpStatusCode.BadRequest && !throwWhenRefused)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        Apply(await response.Content.ReadFromJsonAsync<ServiceState>(Json));
        return true;
    }

    void Apply(ServiceState state)
    {
        State = state.State;
        ConnectionStartDate = state.Since;
        IsGlobalRoutingEnabled = state.GlobalRouting;
    }
}
