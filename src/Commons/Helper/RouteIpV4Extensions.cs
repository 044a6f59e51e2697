/*
 * Picks, from the connected adapters, the one that carries the IPv4 default gateway. Interfaces
 * are scanned in the order the OS lists them. The first one that has a real IPv4 gateway and is
 * present in the dictionary wins. If none qualifies, a warning is logged and a Windows event is
 * written.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Extensions
{
    public static class RouteIpV4Extensions
    {
        public static bool GetPrimaryConnectedAdapter(this IRouteIpV4 route, ConcurrentDictionary<string, ConnectedNetworkAdapter> connectedAdapters, out ConnectedNetworkAdapter connectedAdapter, ILog log, IEventLog eventLog)
        {
            connectedAdapter = null;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool hasGateway = networkInterface.GetIPProperties().GatewayAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !x.Address.Equals(IPAddress.Any));
                // A failed TryGetValue sets connectedAdapter to null, so the out value is null
                // whenever the method returns false.
                if (hasGateway && connectedAdapters.TryGetValue(networkInterface.Id, out connectedAdapter))
                {
                    log.Debug($"Primary connected adapter is '{connectedAdapter.AdapterId}'");
                    return true;
                }
            }
            string message = "No connected adapter holds the IPv4 default gateway";
            log.Warn(message);
            eventLog.LogWindowsEventWarning(message, WindowsEventCodes.NetworkProcessMonitorProviderNoConnectedAdapterDataError);
            return false;
        }
    }
}
