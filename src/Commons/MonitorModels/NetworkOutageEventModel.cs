/*
 * Payload of an outage event: whether the adapter disconnected or reconnected, which adapter, and
 * a transaction whose GUID is shared by both events of one outage.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    public enum NetworkOutageEventTypeEnum
    {
        Disconnected,
        Connected
    }

    public class NetworkOutageTransaction
    {
        public Guid TransactionID { get; set; }
    }

    public class NetworkOutageEventModel : MonitorModel
    {
        public NetworkOutageTransaction OutageTransaction { get; set; }

        public NetworkOutageEventTypeEnum OutageEventType { get; set; }

        public ConnectedNetworkAdapter NetworkConnection { get; set; }

        /// <summary>
        /// Filled only on Disconnected events, from the adapter's OperationalStatus. It stays 0 on
        /// Connected events.
        /// </summary>
        public uint ConnectivityCode { get; set; }
    }
}
