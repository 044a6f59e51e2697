/*
 * Extension methods on an empty marker interface that describe the adapter behind an outage. One
 * gives its Wi-Fi profile name and a network category derived from the authentication algorithm.
 * The other gives its PnP device Id, looked up in WMI adapter rows. The adapter is matched to WLAN
 * data by interface description, and to WMI rows by its lower-cased description against the
 * lower-cased WMI Name.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Providers.Network;
using NativeWifi;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation
{
    public interface INetworkOfficeType
    {
    }

    public interface IRouteIpV4
    {
    }

    public class NetworkOfficeTypeInfo
    {
        public string SSID { get; set; }

        public NetworkTypeEnum NetworkType { get; set; }
    }

    public static class NetworkOfficeTypeExtensions
    {
        public static bool GetNetworkOfficeType(this INetworkOfficeType officeType, ConnectedNetworkAdapter connectedAdapter, out NetworkOfficeTypeInfo officeTypeInfo, ILog log, IEventLog eventLog)
        {
            officeTypeInfo = null;
            NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Id == connectedAdapter?.AdapterId);
            WlanClient.WlanInterface wlanInterface = new WlanClient().Interfaces.FirstOrDefault(x => x.InterfaceDescription == networkInterface?.Description);
            // Returns false with officeTypeInfo left null when no WLAN interface matches the
            // adapter's description, as for a wired adapter.
            if (wlanInterface == null)
            {
                log.Debug($"No WLAN interface found for adapter '{connectedAdapter?.AdapterId}'");
                return false;
            }
            Wlan.WlanConnectionAttributes connection = wlanInterface.CurrentConnection;
            // The profile name, not a separately read SSID, is stored in SSID.
            officeTypeInfo = new NetworkOfficeTypeInfo { SSID = connection.profileName, NetworkType = GetNetworkType(connection.wlanSecurityAttributes.dot11AuthAlgorithm) };
            return true;
        }

        public static void GetNetworkAdapterDataInfo(this INetworkOfficeType officeType, NetworkAdapterDataExtractorV2 extractor, NetworkInterface networkInterface, ConnectedNetworkAdapter connectedAdapter, List<NetworkAdapterData> networkAdapters, ref NetworkOutageDataClass outageDataClass, ILog log, IEventLog eventLog)
        {
            string description = networkInterface.Description?.Trim().ToLower();
            // When networkAdapters is null, a new WMI query runs. Passing a list that was already
            // read avoids one query per call. For example, the description " Wi-Fi Adapter "
            // becomes "wi-fi adapter" and matches a WMI Name normalised the same way.
            NetworkAdapterData match = (networkAdapters ?? extractor.GetViaWin32NetworkAdapter()).FirstOrDefault(x => x.Name == description);
            // "Unknown" when no row matches or the matching row has a null PnPDeviceId.
            outageDataClass.PnPDeviceId = match?.PnPDeviceId ?? "Unknown";
            log.Debug($"PnPDeviceId of '{connectedAdapter?.AdapterId}' is '{outageDataClass.PnPDeviceId}'");
        }

        /// <summary>
        /// 802.1X-based WPA, RSNA and WPA3 map to Office. Pre-shared-key and SAE variants map to
        /// Home. Open and shared-key authentication map to Public. Any other algorithm maps to
        /// Undefined.
        /// </summary>
        private static NetworkTypeEnum GetNetworkType(Wlan.Dot11AuthAlgorithm authAlgorithm)
        {
            switch (authAlgorithm)
            {
                case Wlan.Dot11AuthAlgorithm.WPA:
                case Wlan.Dot11AuthAlgorithm.RSNA:
                case Wlan.Dot11AuthAlgorithm.WPA3:
                    return NetworkTypeEnum.Office;
                case Wlan.Dot11AuthAlgorithm.WPA_PSK:
                case Wlan.Dot11AuthAlgorithm.RSNA_PSK:
                case Wlan.Dot11AuthAlgorithm.WPA3_SAE:
                    return NetworkTypeEnum.Home;
                case Wlan.Dot11AuthAlgorithm.IEEE80211_Open:
                case Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey:
                    return NetworkTypeEnum.Public;
                default:
                    return NetworkTypeEnum.Undefined;
            }
        }
    }
}
