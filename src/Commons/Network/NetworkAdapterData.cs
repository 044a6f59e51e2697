/*
 * Plain data holders: one row of Win32_NetworkAdapter fields, and an adapter that is currently up,
 * identified by its interface Id.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Network
{
    public class NetworkAdapterData
    {
        public string Name { get; set; }

        public string PnPDeviceId { get; set; }

        public string Manufacturer { get; set; }

        public string NetConnectionID { get; set; }

        public string PhysicalAdapter { get; set; }

        public string AdapterType { get; set; }

        public string ProductName { get; set; }
    }

    public class ConnectedNetworkAdapter
    {
        public string AdapterId { get; set; }

        /// <summary>
        /// The connected Wi-Fi profile name when one is found, otherwise the interface name.
        /// </summary>
        public string ProfileName { get; set; }
    }
}
