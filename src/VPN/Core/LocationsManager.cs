using System.Collections.Generic;
using System.Threading.Tasks;
using VPN.API;

namespace VPN.Core;

public class LocationsManager
{
    /// <summary>
    /// Asks the server on every call; nothing is kept here between calls.
    /// </summary>
    public Task<List<VpnNode>> GetNodeList() => APIServer.GetVpnNodes();
}
