/*
 * Runs NetworkProvider against the machine's real network interfaces and checks how it combines
 * them with the wmi/Win32_NetworkAdapter.json rows and wlan.json entries each test writes, and
 * with the Network section of the configuration. Each record must match one interface by name,
 * take device details from the WMI row whose trimmed name matches the interface description
 * regardless of case, and gain Wi-Fi fields only when the interface is up and its type counts as
 * wireless. Collect builds a new provider on each call, so it can be called again after the data
 * changes.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Network;
using IXVEVO.TouchpointAnalyticsClient.Providers.Network;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class NetworkProviderTests
    {
        /// <summary>
        /// Runs one collection with the state file Network.state under root and returns the records
        /// in the order collected.
        /// </summary>
        private static NetworkDataClass[] Collect(string root)
        {
            ListCollector collector = new ListCollector();
            new NetworkProvider().CollectNewDataClasses(new ProviderStateFile(Path.Combine(root, "Network.state")), collector);
            return collector.Collected.Cast<NetworkDataClass>().ToArray();
        }

        /// <summary>
        /// One connected WLAN entry for the given description: channel 6, profile office, signal
        /// 80, rx 300, tx 200, RSNA_PSK, and two networks of which only the second, CCMP, has the
        /// Connected flag. Json.NET reads the enum names, including the flag pair Connected,
        /// HasProfile.
        /// </summary>
        private static JObject WlanInterface(string description)
        {
            JObject wlanInterface = JObject.Parse(@"{
                'InterfaceState': 'Connected', 'Channel': 6,
                'CurrentConnection': { 'isState': 'Connected', 'profileName': 'office',
                    'wlanAssociationAttributes': { 'wlanSignalQuality': 80, 'rxRate': 300, 'txRate': 200 },
                    'wlanSecurityAttributes': { 'dot11AuthAlgorithm': 'RSNA_PSK' } },
                'AvailableNetworks': [ { 'flags': 'HasProfile', 'dot11DefaultCipherAlgorithm': 'TKIP' }, { 'flags': 'Connected, HasProfile', 'dot11DefaultCipherAlgorithm': 'CCMP' } ] }");
            wlanInterface["InterfaceDescription"] = description;
            return wlanInterface;
        }

        [Fact]
        public void CollectsOneRecordPerInterfaceJoinedToWmiRowsByName()
        {
            string root = TestEnvironment.Prepare();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Only the last interface gets a WMI row, and its name there is upper-cased and padded
            // with spaces, so the match must trim and ignore case.
            string matched = interfaces.Last().Description;
            TestEnvironment.WriteStubData(root, "wmi/Win32_NetworkAdapter.json", new JArray(
                new JObject { ["Name"] = "other adapter", ["PNPDeviceID"] = "PCI\\OTHER" },
                new JObject { ["Name"] = " " + matched.ToUpper() + " ", ["PNPDeviceID"] = "PCI\\VEN_8086", ["Manufacturer"] = "Intel", ["NetConnectionID"] = "" }));

            NetworkDataClass[] records = Collect(root);

            // One record per interface, in the order NetworkInterface returns them.
            Assert.Equal(interfaces.Select(x => x.Name), records.Select(x => x.Name));
            NetworkDataClass record = records.Single(x => x.Description == matched);
            // An empty NetConnectionID is reported as NA.
            Assert.Equal(new[] { "PCI\\VEN_8086", "Intel", "NA" }, new[] { record.PnPDeviceId, record.Manufacturer, record.NetConnectionID });
            // Interfaces without a WMI row get Unknown as PnPDeviceId.
            Assert.All(records.Where(x => x != record), x => Assert.Equal("Unknown", x.PnPDeviceId));
        }

        [Fact]
        public void WithoutWmiRowsEveryInterfaceIsUnknownAndBuiltInMapKeepsKnownTypes()
        {
            string root = TestEnvironment.Prepare();

            NetworkDataClass[] records = Collect(root);

            // With no type map configured, each type is the NetworkInterfaceType name unchanged.
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Select(x => x.NetworkInterfaceType.ToString()), records.Select(x => x.Type));
            // Without WMI or WLAN data, every device ID is Unknown and every state NotConnected.
            Assert.All(records, x => Assert.Equal(new[] { "Unknown", "NotConnected" }, new[] { x.PnPDeviceId, x.NetworkState }));
        }

        [Fact]
        public void ConfiguredTypeMapRenamesTypesAndOnlyUpWirelessInterfacesGetWifiFields()
        {
            // UnkownNetworkTypes maps Loopback to Wireless80211 and Ethernet to Wman.
            string root = TestEnvironment.Prepare(new JObject { ["UnkownNetworkTypes"] = new JObject { ["Loopback"] = "Wireless80211", ["Ethernet"] = "Wman" } });
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Every interface gets a WLAN entry under its own description, so only the type and
            // the status decide which records carry Wi-Fi fields.
            TestEnvironment.WriteStubData(root, "wlan.json", new JArray(interfaces.Select(x => WlanInterface(x.Description))));

            NetworkDataClass[] records = Collect(root);

            foreach (NetworkInterface networkInterface in interfaces)
            {
                NetworkDataClass record = records.Single(x => x.Name == networkInterface.Name);
                bool isUp = networkInterface.OperationalStatus == OperationalStatus.Up;
                string type = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ? "Wireless80211"
                    : networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Wman" : networkInterface.NetworkInterfaceType.ToString();
                Assert.Equal(type, record.Type);
                // Under this map a type counts as wireless exactly when it was renamed, since both
                // targets are wireless types.
                bool isWireless = type != networkInterface.NetworkInterfaceType.ToString();
                Assert.Equal(isUp && isWireless ? "Connected" : "NotConnected", record.NetworkState);
                if (isUp && isWireless)
                {
                    // The boxed values must match in type as well: SignalStrength is compared as
                    // int, the rates and channel as uint. Encryption comes from the network
                    // flagged Connected, CCMP rather than TKIP, and RadioType is the text NULL.
                    Assert.Equal(new object[] { 80, "RSNA_PSK", 200u, 300u, 6u, "CCMP", "NULL" },
                        new object[] { record.SignalStrength, record.Security, record.TxRate, record.RxRate, record.Channel, record.NetworkEncryption, record.RadioType });
                }
            }

            // With an empty WLAN list, even interfaces mapped to wireless types report
            // NotConnected.
            TestEnvironment.WriteStubData(root, "wlan.json", new JArray());

            Assert.All(Collect(root), x => Assert.Equal("NotConnected", x.NetworkState));
        }
    }
}
