/*
 * Collects one network record per interface that .NET reports, enriched with matching
 * Win32_NetworkAdapter data from WMI and, for up interfaces of wireless kinds, with Wi-Fi details.
 * CollectNewDataClasses loads the WMI adapter list once, then walks
 * NetworkInterface.GetAllNetworkInterfaces and fills each record's name, type, status, speed and
 * IPv4 byte counts. GetWifiInfo matches a WlanClient interface by its exact description and reads
 * signal quality, authentication, transmit and receive rates, channel and cipher. It also asks
 * UPnP for the first internet gateway's model and manufacturer. Most per-field failures are logged
 * and replaced with 0, an empty string or "NULL", so one bad value does not drop the record.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using NativeWifi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using Newtonsoft.Json.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Network;
using System.Diagnostics;
using static NativeWifi.WlanClient;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    public class NetworkProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkProvider));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(NetworkProvider));
        public NetworkProvider()
        {
        }

        public override string Name
        {
            get
            {
                return "Network";
            }
        }

        public override Type DataClassType
        {
            get
            {
                return typeof(NetworkDataClass);
            }
        }
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.NetworkGeneralError;

        /// <summary>
        /// Virtual so that a subclass can supply a different query; GetNetworkAdapter reads
        /// whatever rows this query yields.
        /// </summary>
        protected virtual ProviderDataQuery GetWMIQuery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_NetworkAdapter");
        }

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            LOG.Debug("Querying Network interfaces...");

            List<NetworkDataClass> overallNetworkDataClass = new List<NetworkDataClass>();
            // Loaded once per collection and shared by every interface record below; it is null if
            // enumerating the WMI rows failed partway.
            List<NetworkAdapterData> networkAdapters = GetNetworkAdapter();
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            LOG.DebugFormat("Number of interfaces: {0}", networkInterfaces.Length);

            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                NetworkDataClass networkDataClass = new NetworkDataClass();
                networkDataClass.DateTime = DateTime.Now;
                networkDataClass.Detected = "Detected";
                networkDataClass.Description = networkInterface.Description;
                networkDataClass.Name = networkInterface.Name;
                networkDataClass.Type = GetNetworkInterfaceType(networkInterface.NetworkInterfaceType);
                // Stores the adapter's hardware address as PhysicalAddress.ToString formats it, as
                // hex digits with no separators.
                networkDataClass.SSID = networkInterface.GetPhysicalAddress().ToString();
                networkDataClass.Status = networkInterface.OperationalStatus.ToString();
                // Clamps a negative reported speed to 0.
                networkDataClass.NominalSpeed = Math.Max(0, networkInterface.Speed);
                // Copies the matching WMI adapter fields into the record by ref; because
                // GetNetworkAdapter can return null, this helper may receive a null list.
                Util.GetNetworkAdapterDataInfo(networkAdapters, ref networkDataClass);

                IPv4InterfaceStatistics interfaceStats = networkInterface.GetIPv4Statistics();
                networkDataClass.BytesReceived = interfaceStats.BytesReceived;
                networkDataClass.BytesSent = interfaceStats.BytesSent;

                // Matches NetworkInterfaceType names such as Wireless80211, Wman and Wwanpp; a
                // type renamed through the unknown-type map is checked only if its mapped name
                // contains one of these words.
                if (networkDataClass.Type.Contains("Wireless") || networkDataClass.Type.Contains("Wman") || networkDataClass.Type.Contains("Wwan"))
                {
                    // Only up interfaces are queried for Wi-Fi details; a failure there is logged
                    // at debug level and the record is still added with its base fields.
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        LOG.DebugFormat("Getting info about router ('{0}')", networkDataClass.Description);
                        try
                        {
                            GetWifiInfo(networkDataClass);
                        }
                        catch (Exception e)
                        {
                            LOG.DebugFormat("Error getting info about router ({0}): {1}", networkDataClass.Description, e.Message);
                        }
                    }
                    else
                    {
                        LOG.DebugFormat("Will NOT get info about router ('{0}'). Type: {1}", networkDataClass.Description, networkDataClass.Type);
                    }
                }

                overallNetworkDataClass.Add(networkDataClass);
            }

            // Passes the full list, one record per interface, to the base-class method together
            // with the collector.
            CollectDetectableDataClasses(overallNetworkDataClass, dataClassCollector);
        }

        /// <summary>
        /// Builds the map from a numeric type string to a display name. It uses the configured
        /// Network.UnkownNetworkTypes object when present, otherwise the two built-in entries, and
        /// falls back to the built-ins if reading or converting the configuration throws.
        /// </summary>
        private Dictionary<string, string> UnknownNetworkIntTypes()
        {
            Dictionary<String, String> _unknownNetworkInterfaceTypes = new Dictionary<string, string>() { { "53", "OpenVPNConnection" }, { "160", "USBConnection" } };
            try
            {
                var UnknownNetworkIntTypes = Commons.Configuration.TaConfigurationFile.Instance.ReadObject("Network.UnkownNetworkTypes");
                if (UnknownNetworkIntTypes != null)
                {
                    return JObject.FromObject(UnknownNetworkIntTypes).ToObject<Dictionary<String, String>>();
                }
                return _unknownNetworkInterfaceTypes;
            }
            catch (Exception e) { LOG.Debug(String.Format("Exception getting supported NetworkInterface : {0}", e)); }
            // Reached only after an exception, when the built-in entries are logged and returned.
            LOG.Debug("Supported Networkinterface : " + string.Join(",", _unknownNetworkInterfaceTypes));
            return _unknownNetworkInterfaceTypes;
        }

        /// <summary>
        /// Returns early with no Wi-Fi fields when the wireless lookup yields no value. Otherwise
        /// it marks the record Connected and fills each field in its own try block, so a failure
        /// leaves only that field at its fallback value.
        /// </summary>
        private void GetWifiInfo(NetworkDataClass ndc)
        {
            Wlan.WlanConnectionAttributes? connection = GetCurrentWirelessConnection(ndc.Description);
            if (!connection.HasValue)
            {
                return;
            }

            ndc.NetworkState = "Connected";

            try
            {
                // Signal quality is the WLAN association's quality value cast to int; a failure
                // stores 0 and writes a warning to the event log.
                ndc.SignalStrength = (int)connection.Value.wlanAssociationAttributes.wlanSignalQuality;
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting wlanSignalQuality", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting wlanSignalQuality: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.SignalStrength = 0;
            }

            try
            {
                String security = connection.Value.wlanSecurityAttributes.dot11AuthAlgorithm.ToString();
                // An algorithm value of 0 with no enum name formats as "0" and is stored as an
                // empty string; named values are stored by name.
                ndc.Security = security.Equals("0") ? "" : security;
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting dot11AuthAlgorithm", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting dot11AuthAlgorithm: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.Security = "";
            }

            try
            {
                LOG.Debug(String.Format("Updating Router info for: {0}", ndc.Description));
                // A router lookup failure is only logged at debug level and leaves RouterName and
                // RouterCompany as they were.
                UpdateRouterInfoFromuPnP(ndc);
            }
            catch (Exception e)
            {
                LOG.Debug("Unable to get router information", e);
            }

            try
            {
                ndc.TxRate = connection.Value.wlanAssociationAttributes.txRate;
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting Transmission Rate (TxRate)", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting Transmission Rate (TxRate): {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.TxRate = 0;
            }

            try
            {
                ndc.RxRate = connection.Value.wlanAssociationAttributes.rxRate;
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting Receiving Rate (RxRate)", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting Receiving Rate (RxRate): {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.RxRate = 0;
            }

            try
            {
                // Opens a second WlanClient to find the same interface by description; no match
                // records channel 0 and encryption "NULL".
                WlanInterface _currentLANConnection = GetLanInterface(ndc.Description);
                if (_currentLANConnection == null)
                {
                    ndc.Channel = 0;
                    ndc.NetworkEncryption = "NULL";
                }
                else
                {
                    try
                    {
                        ndc.Channel = (uint)_currentLANConnection.Channel;
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Exception getting Channel information", e);
                        EventLogUtils.WriteEntryInEvents(string.Format("Exception getting Channel information: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                        ndc.Channel = 0;
                    }

                    try
                    {
                        // Takes the cipher of the first available network flagged Connected; if
                        // none is flagged, FirstOrDefault yields a default struct and that
                        // struct's cipher value is stored as formatted.
                        Wlan.WlanAvailableNetwork availableNetwork = _currentLANConnection.GetAvailableNetworkList(0).Where(x => x.flags.HasFlag(Wlan.WlanAvailableNetworkFlags.Connected)).FirstOrDefault();
                        ndc.NetworkEncryption = availableNetwork.dot11DefaultCipherAlgorithm.ToString();
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Exception getting Encryption information", e);
                        EventLogUtils.WriteEntryInEvents(string.Format("Exception getting Encryption information: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                        ndc.NetworkEncryption = "NULL";
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting information for Channel and Encryption ", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting information for Channel and Encryption: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.Channel = 0;
                ndc.NetworkEncryption = "NULL";
            }
            try
            {
                // The radio type helper takes no interface argument; a null or empty result is
                // stored as "NULL".
                string _radioType = Util.GetRadioType();
                ndc.RadioType = (!string.IsNullOrEmpty(_radioType)) ? _radioType : "NULL";
            }
            catch (Exception e)
            {
                LOG.Warn("Exception getting Radio Type information", e);
                EventLogUtils.WriteEntryInEvents(string.Format("Exception getting Radio Type information: {0}", e.Message), EventLogEntryType.Warning, WindowsEventCodes.NetworkGeneralError);
                ndc.RadioType = "NULL";
            }
        }

        /// <summary>
        /// Scans every WLAN interface and keeps the last one whose description equals the argument
        /// exactly (case-sensitive), or returns null when none match.
        /// </summary>
        private WlanInterface GetLanInterface(string description)
        {
            WlanClient client = new WlanClient();
            WlanInterface _currentLANConnection = null;
            foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
            {
                if (wlanInterface.InterfaceDescription.Equals(description))
                {
                    _currentLANConnection = wlanInterface;
                }
            }
            return _currentLANConnection;
        }

        /// <summary>
        /// Returns null as soon as the interface with this exact description is found in any state
        /// other than Connected. When it is connected, the attributes are kept only if
        /// CurrentConnection itself also reports Connected, and a failure reading them is logged as
        /// a warning. Without such attributes, including when no interface matches, it returns null.
        /// </summary>
        private Wlan.WlanConnectionAttributes? GetCurrentWirelessConnection(string networkDescription)
        {
            WlanClient client = new WlanClient();
            Wlan.WlanConnectionAttributes? wlanAttributes = null;
            foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
            {
                if (!wlanInterface.InterfaceDescription.Equals(networkDescription))
                {
                    continue;
                }
                LOG.DebugFormat("{0} is {1}", wlanInterface.InterfaceDescription, wlanInterface.InterfaceState.ToString());

                if (wlanInterface.InterfaceState != Wlan.WlanInterfaceState.Connected)
                {
                    return null;
                }

                try
                {
                    Wlan.WlanConnectionAttributes attributes = wlanInterface.CurrentConnection;
                    LOG.DebugFormat("current connection: {0}. isConnected: {1}", attributes.profileName, attributes.isState.ToString());
                    if (attributes.isState == Wlan.WlanInterfaceState.Connected)
                    {
                        wlanAttributes = attributes;
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn("Unable to get wireless connection", e);
                }
            }

            return wlanAttributes;
        }

        private void UpdateRouterInfoFromuPnP(NetworkDataClass ndc)
        {
            // Reaches the UPnP COM objects through ProgIDs and late-bound InvokeMember calls; if
            // the finder type is not registered, this only logs and leaves the router fields
            // unchanged.
            Type deviceFinderType = Type.GetTypeFromProgID("UPNP.UPnPDeviceFinder");
            Type deviceListType = Type.GetTypeFromProgID("UPNP.UPnPDevices");
            if (deviceFinderType == null)
            {
                LOG.Debug("UPNP.UPnPDeviceFinder is empty");
            }
            else
            {
                var deviceFinder = Activator.CreateInstance(deviceFinderType);
                // Asks the device finder for all devices of the InternetGatewayDevice type.
                var deviceList = deviceListType.InvokeMember("FindByType",
                        BindingFlags.InvokeMethod, null, deviceFinder,
                        new object[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", 0 });
                // The device count is read through the collection's Count property before
                // enumerating, so an empty result skips the router fields.
                if (deviceList != null &&
                    (int)deviceListType.InvokeMember("Count",
                        BindingFlags.GetProperty, null, deviceList, null) > 0)
                {
                    // Takes only the first gateway that is enumerated; with several gateways, the
                    // enumeration order decides which router is reported.
                    object device = null;
                    if (deviceList is System.Collections.IEnumerable enumerable)
                    {
                        foreach (object item in enumerable)
                        {
                            device = item;
                            break;
                        }
                    }

                    if (device != null)
                    {
                        ndc.RouterName = GetRouterProperty(device, "ModelName");
                        ndc.RouterCompany = GetRouterProperty(device, "ManufacturerName");
                    }
                }
            }


            LOG.DebugFormat("UpdateRouterInfoFromuPnP with routerName={0}, routerCompany={1}", ndc.RouterName, ndc.RouterCompany);
        }

        /// <summary>
        /// Reads a named string property from a UPnP device COM object; any failure, including a
        /// value that is not a string, is logged and returns an empty string.
        /// </summary>
        private string GetRouterProperty(object upnpDevice, string property)
        {
            try
            {
                var deviceType = Type.GetTypeFromProgID("UPNP.UPnPDevice");
                return (string)deviceType.InvokeMember(property, BindingFlags.GetProperty, null, upnpDevice, null);
            }
            catch (Exception e)
            {
                LOG.DebugFormat("Exception getting router property '{0}': {1}", property, e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads every row of the adapter query into adapter data. A failure to build the query
        /// returns an empty list and writes an event-log warning, but a failure while reading rows
        /// returns null and discards rows already read.
        /// </summary>
        private List<NetworkAdapterData> GetNetworkAdapter()
        {
            List<NetworkAdapterData> networkAdapterData = new List<NetworkAdapterData>();
            ProviderDataQuery query;
            try
            {
                query = GetWMIQuery();
            }
            catch (Exception e)
            {
                string errorMsg = "Error while fetching values from Network Adapter WMI: " + e.Message;
                LOG.Warn(errorMsg, e);
                EventLogUtils.WriteEntryInEvents(errorMsg, EventLogEntryType.Warning, WindowsEventCodes.NetworkAdapterProviderWMIQueryFailureError);
                return new List<NetworkAdapterData>();
            }

            try
            {
                while (query.MoveNext())
                {
                    NetworkAdapterData netData = new NetworkAdapterData();

                    string name = query.ReadString("Name");
                    // Trimmed and lowercased for consistent values, so " Wi-Fi Adapter " becomes
                    // "wi-fi adapter"; a null or empty name is kept as it is.
                    netData.Name = !string.IsNullOrEmpty(name) ? name.Trim().ToLower() : name;
                    netData.PnPDeviceId = query.ReadString("PNPDeviceID");
                    string manufacturer = query.ReadString("Manufacturer");
                    // Empty or missing text in the optional columns becomes "NA", so these fields
                    // are never null or empty.
                    netData.Manufacturer = (string.IsNullOrEmpty(manufacturer)) ? "NA" : manufacturer;
                    string netConnectionID = query.ReadString("NetConnectionID");
                    netData.NetConnectionID = (string.IsNullOrEmpty(netConnectionID)) ? "NA" : netConnectionID;
                    string physicalAdapter = query.ReadString("PhysicalAdapter");
                    netData.PhysicalAdapter = (string.IsNullOrEmpty(physicalAdapter)) ? "NA" : physicalAdapter;
                    string adapterType = query.ReadString("AdapterType");
                    netData.AdapterType = (string.IsNullOrEmpty(adapterType)) ? "NA" : adapterType;
                    string productName = query.ReadString("ProductName");
                    netData.ProductName = (string.IsNullOrEmpty(productName)) ? "NA" : productName;
                    networkAdapterData.Add(netData);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "Error while MoveNext API from Network Adapter WMI: " + ex.Message;
                LOG.Warn(errorMsg, ex);
                networkAdapterData = null;
            }
            return networkAdapterData;
        }

        /// <summary>
        /// Returns the enum name unless its text is a key in the unknown-type map. A value with no
        /// enum name formats as its digits, so with the default map an undefined type 160 formats
        /// as "160" and is returned as USBConnection.
        /// </summary>
        private string GetNetworkInterfaceType(NetworkInterfaceType type)
        {
            string number = type.ToString();
            if (UnknownNetworkIntTypes().ContainsKey(number))
            {
                return UnknownNetworkIntTypes()[number];
            }
            return type.ToString();
        }
    }
}
