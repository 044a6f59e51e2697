// Stand-in for the WLAN API wrapper: the WLAN interfaces are read from wlan.json.
using IXVEVO.TouchpointAnalyticsClient.Stubs;
using System;

namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces { get; } = StubData.ReadArray("wlan.json").ToObject<WlanInterface[]>();

        public class WlanInterface
        {
            public string InterfaceDescription { get; set; }

            public Wlan.WlanInterfaceState InterfaceState { get; set; }

            public Wlan.WlanConnectionAttributes CurrentConnection { get; set; }

            public int Channel { get; set; }

            public Wlan.WlanAvailableNetwork[] AvailableNetworks { get; set; } = new Wlan.WlanAvailableNetwork[0];

            /// <summary>
            /// The flags argument is ignored here and the stored list comes back unchanged, whereas
            /// the native WlanGetAvailableNetworkList call uses its flags to decide whether all ad
            /// hoc and manually saved hidden-network profiles are listed.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return AvailableNetworks;
            }
        }
    }

    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        public enum Dot11AuthAlgorithm
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_None = 5,
            RSNA = 6,
            RSNA_PSK = 7,
            WPA3 = 8,
            WPA3_SAE = 9
        }

        public enum Dot11CipherAlgorithm
        {
            None = 0,
            WEP40 = 1,
            TKIP = 2,
            CCMP = 4,
            WEP104 = 5,
            GCMP = 8,
            WEP = 0x101
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1,
            HasProfile = 2
        }

        public struct WlanAssociationAttributes
        {
            public uint wlanSignalQuality;
            public uint rxRate;
            public uint txRate;
        }

        public struct WlanSecurityAttributes
        {
            public Dot11AuthAlgorithm dot11AuthAlgorithm;
        }

        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }

        public struct WlanAvailableNetwork
        {
            public WlanAvailableNetworkFlags flags;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
        }
    }
}
