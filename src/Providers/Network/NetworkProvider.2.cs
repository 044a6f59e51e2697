/*
 * Builds one NetworkDataClass per interface from NetworkInterface.GetAllNetworkInterfaces and
 * hands the list to CollectDetectableDataClasses. Each record takes name, type, status, speed and
 * byte counters from the interface. It adds adapter details from Win32_NetworkAdapter rows, which
 * GetNetworkAdapter reads once per run and Util.GetNetworkAdapterDataInfo matches by description.
 * Its type name can be replaced through configured codes. Wireless, WMAN and WWAN interfaces that
 * are up also get WLAN details from GetWifiInfo: the native Wi-Fi connection, a UPnP gateway and
 * the netsh radio type, each read so that a failed field falls back to a default without losing
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using NativeWifi;
using static NativeWifi.Wlan;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    public class NetworkProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkProvider));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(NetworkProvider));

        public override string Name => "Network";

        public override Type DataClassType => typeof(NetworkDataClass);

        public override WindowsEventCodes DefaultErrorCode { get { return WindowsEventCodes.NetworkProviderCoreErrorCode; } }

        /// <summary>
        /// Virtual so a derived class can supply another query. GetNetworkAdapter reads the result
        /// by column name, so a replacement must return Name, PNPDeviceID, Manufacturer,
        /// NetConnectionID, PhysicalAdapter, AdapterType and ProductName.
        /// </summary>
        protected virtual ProviderDataQuery GetWMIQuery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_NetworkAdapter");
        }

        #region Public Methods

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            LOG.Debug("Querying Network interfaces...");
            NetworkDataClass networkDataClass;
            List <NetworkDataClass> networkDataClasses = new List<NetworkDataClass>();
            // May return null when WMI enumeration fails; GetNetworkAdapterDataInfo then marks
            // every interface with PnPDeviceId "Unknown".
            List<NetworkAdapterData> networkAdapterData =  GetNetworkAdapter();

            // Read once per collection, and each entry becomes a record with no filtering, so
            // loopback and down interfaces are included with their OperationalStatus as Status.
            NetworkInterface[] netInterfacesArray = NetworkInterface.GetAllNetworkInterfaces();
            LOG.DebugFormat("Number of interfaces: {0}",  netInterfacesArray.Length);
            foreach (NetworkInterface ni in  netInterfacesArray)
            {
                networkDataClass = new NetworkDataClass();
                networkDataClass.DateTime = DateTime.Now;
                networkDataClass.Detected = "Detected";
                networkDataClass.Description = ni.Description;
                networkDataClass.Name = ni.Name;
                // Type drives the wireless check below. Enum names such as Wireless80211 match it,
                // while a code replaced by a configured name like USBConnection does not.
                networkDataClass.Type = GetNetworkInterfaceType(ni.NetworkInterfaceType);
                // SSID receives the adapter's physical address as PhysicalAddress.ToString renders
                // it: hex digits with no separators, or an empty string when the interface has
                // none.
                networkDataClass.SSID = ni.GetPhysicalAddress().ToString();
                networkDataClass.Status = ni.OperationalStatus.ToString();
                // Negative speeds are clamped to 0.
                networkDataClass.NominalSpeed = Math.Max(0, ni.Speed);
                // Win32_NetworkAdapter
                Util.GetNetworkAdapterDataInfo(networkAdapterData, ref networkDataClass);

                // Byte counters come from the IPv4 statistics only.
                IPv4InterfaceStatistics stats =  ni.GetIPv4Statistics();
                networkDataClass.BytesReceived = stats.BytesReceived;
                networkDataClass.BytesSent = stats.BytesSent;

                // These are substring checks on the type name, so any NetworkInterfaceType name
                // containing Wireless, Wman or Wwan qualifies, and the interface must also be Up.
                // Any exception from the WLAN lookups is logged at debug level, and the record is
                // still kept without those fields.
                if ((networkDataClass.Type.Contains("Wireless") || networkDataClass.Type.Contains("Wman") || networkDataClass.Type.Contains("Wwan"))
                    && ni.OperationalStatus == OperationalStatus.Up)
                {
                    LOG.DebugFormat("Getting info about router ('{0}')", networkDataClass.Description);
                    try
                    {
                        GetWifiInfo(networkDataClass);
                    }
                    catch (Exception ex)
                    {
                        LOG.DebugFormat("Error getting info about router ({0}): {1}", networkDataClass.Description, ex.Message);
                    }
                }
                else
                {
                    LOG.DebugFormat("Will NOT get info about router ('{0}'). Type: {1}", networkDataClass.Description, networkDataClass.Type);
                }

                networkDataClasses.Add(networkDataClass);
            }

            base.CollectDetectableDataClasses(networkDataClasses, dataClassCollector);
        }

        /// <summary>
        /// Maps NetworkInterfaceType codes that have no enum name to readable names. The
        /// configuration entry is read on every call and converted through JObject into a string
        /// dictionary. When it is null, the two built-in codes are used; when reading or conversion
        /// throws, the error is logged and the built-ins are returned. Keys are the numeric text
        /// that Enum.ToString produces for an unnamed value, such as "53".
        /// </summary>
        private Dictionary<string, string> UnknownNetworkIntTypes()
        {
            // Safeguard in case we dont get the configuration
            Dictionary<string, string> defaultSupportedNetIntTypes = new Dictionary<string, string>()
            {
                { "53", "OpenVPNConnection" },
                { "160","USBConnection"}
            };

            try
            {
                var configData = TaConfigurationFile.Instance.ReadObject("Network.UnkownNetworkTypes");
                if (configData != null)
                {
                    return JObject.FromObject(configData).ToObject<Dictionary<string, string>>();
                }
                {
                    // This block is not an else, but the return above means it runs only when
                    // configData is null.
                    return defaultSupportedNetIntTypes;
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(string.Format("Exception getting supported NetworkInterface : {0}", ex));
            }
            // Reached only after an exception, because both paths inside the try return.
            LOG.Debug("Supported Networkinterface : " + string.Join(",", defaultSupportedNetIntTypes));
            return defaultSupportedNetIntTypes;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fills the wireless fields of ndc in place. It returns early, leaving them unset, when no
        /// connected WLAN connection matches the description. Otherwise each field is read in its
        /// own try, and a failure logs, writes a warning event, and stores 0, an empty string or
        /// NULL for that field only.
        /// </summary>
        private void GetWifiInfo(NetworkDataClass ndc)
        {
            var wca = GetCurrentWirelessConnection(ndc.Description);
            // Null when no WLAN interface matches or the matching one is not connected.
            if (wca == null)
            {
                return;
            }
            // Set only once a connected connection has been found, so NetworkState stays unset for
            // interfaces that return early.
            ndc.NetworkState = "Connected";
            try
            {
                // Signal quality from the native Wi-Fi API is a percentage from 0 to 100.
                ndc.SignalStrength = (int)wca.Value.wlanAssociationAttributes.wlanSignalQuality;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting wlanSignalQuality", ex);

                //Publish an Event in Event Log for Touchpoint to track network quesry failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting wlanSignalQuality: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.SignalStrength = 0;

            }

            try
            {
                var security = wca.Value.wlanSecurityAttributes.dot11AuthAlgorithm.ToString();
                // An enum value with no name renders as its number, so a zero algorithm value
                // becomes "0" and is stored as an empty string.
                ndc.Security = security == "0" ? "" : security;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting dot11AuthAlgorithm", ex);
                // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting dot11AuthAlgorithm: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.Security = "";
            }

            try
            {
                LOG.Debug(string.Format("Updating Router info for: {0}", ndc.Description));
                // Router details do not depend on the Wi-Fi connection. Errors here are logged at
                // debug level with no event, and RouterName and RouterCompany keep whatever values
                // they had.
                UpdateRouterInfoFromuPnP(ndc);
            }
            catch (Exception ex)
            {
                LOG.Debug("Unable to get router information", ex);
            }
            try
            {
                ndc.TxRate = wca.Value.wlanAssociationAttributes.txRate;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting Transmission Rate (TxRate)", ex);
                // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting Transmission Rate (TxRate): {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.TxRate = 0;
            }
            try
            {
                ndc.RxRate = wca.Value.wlanAssociationAttributes.rxRate;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting Receiving Rate (RxRate)", ex);
                // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting Receiving Rate (RxRate): {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.RxRate = 0;
            }
            try
            {
                // Looks the interface up again by description through a new WlanClient; no match
                // gives Channel 0 and encryption NULL.
                NativeWifi.WlanClient.WlanInterface wlanInterface = GetLanInterface(ndc.Description);
                if (wlanInterface == null)
                {
                    ndc.Channel = 0;
                    ndc.NetworkEncryption = "NULL";
                }
                else
                {
                    try
                    {
                        ndc.Channel = (uint)wlanInterface.Channel;
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Exception getting Channel information", ex);
                        // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                        Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting Channel information: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                        ndc.Channel = 0;
                    }
                    try
                    {
                        // The flags value 0 asks for no extra ad hoc or hidden-network profile
                        // entries, and only an entry flagged Connected supplies the cipher.
                        var availableNetworks = wlanInterface.GetAvailableNetworkList(0);
                        var connectedNetwork = availableNetworks.Where(x => x.flags.HasFlag(WlanAvailableNetworkFlags.Connected)).FirstOrDefault();
                        ndc.NetworkEncryption = connectedNetwork.dot11DefaultCipherAlgorithm.ToString();
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Exception getting Encryption information", ex);
                        //Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                        Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting Encryption information: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                        ndc.NetworkEncryption = "NULL";
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures creating the WlanClient or listing its interfaces, and resets
                // both fields together.
                LOG.Warn("Exception getting information for Channel and Encryption ", ex);
                // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting information for Channel and Encryption: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.Channel = 0;
                ndc.NetworkEncryption = "NULL";
            }

            try
            {
                // Util.GetRadioType takes the first Radio type line that netsh prints. An empty
                // result is stored as NULL, and a missing line surfaces as an exception that the
                // catch below handles.
                string radio = Util.GetRadioType();
                ndc.RadioType = !string.IsNullOrEmpty(radio) ? radio : "NULL";
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting Radio Type information", ex);
                // Publish an Event in Event Log for Touchpoint to track network query failures per machine.
                Commons.Utils.EventLogUtils.WriteEntryInEvents($"Exception getting Radio Type information: {ex.Message}", EventLogEntryType.Warning, WindowsEventCodes.NetworkProviderCoreErrorCode);
                ndc.RadioType = "NULL";
            }
        }

        /// <summary>
        /// Returns the last interface whose description equals the given one exactly, because the
        /// loop does not stop at a match; returns null when none matches.
        /// </summary>
        private NativeWifi.WlanClient.WlanInterface GetLanInterface(string description)
        {
            WlanClient client = new WlanClient();
            NativeWifi.WlanClient.WlanInterface wlanInterface = null;
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                if (wlanIface.InterfaceDescription.Equals(description))
                {
                    wlanInterface = wlanIface;
                }
            }
            return wlanInterface;
        }
        /// <summary>
        /// Returns null when no interface matches, the matching interface or its current
        /// connection is not connected, or reading the connection fails.
        /// </summary>
        private WlanConnectionAttributes? GetCurrentWirelessConnection(string networkDescription)
        {
            // get wireless connection informations
            WlanClient client = new WlanClient();
            WlanConnectionAttributes? connection = null;

            // Requires an exact, case-sensitive description match. A matching interface that is
            // not connected ends the search with null at once.
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                if (wlanIface.InterfaceDescription.Equals(networkDescription))
                {
                    LOG.DebugFormat("{0} is {1}", wlanIface.InterfaceDescription, wlanIface.InterfaceState.ToString());

                    if (wlanIface.InterfaceState != Wlan.WlanInterfaceState.Connected)
                    {
                        return null;
                    }

                    try
                    {
                        // The connection's own state is checked again, because it is read
                        // separately from InterfaceState. A read failure is logged and leaves the
                        // result null.
                        var conn = wlanIface.CurrentConnection;
                        LOG.DebugFormat("current connection: {0}. isConnected: {1}", conn.profileName, conn.isState.ToString());

                        if (conn.isState == Wlan.WlanInterfaceState.Connected)
                            connection = conn;

                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Unable to get wireless connection", ex);
                    }
                }
            }

            return connection;
        }
        /// <summary>
        /// Finds Internet gateway devices through the Windows UPnP COM objects by late binding, and
        /// copies the model and manufacturer of the first one into ndc. When the device finder
        /// ProgID is not registered, nothing changes. Exceptions from the search reach GetWifiInfo,
        /// which logs them.
        /// </summary>
        private void UpdateRouterInfoFromuPnP(NetworkDataClass ndc)
        {
            //Based on https://stackoverflow.com/questions/14902677/find-all-uplayer-devices -- if need to scan broadcast addresses too

            Type deviceFinderType = Type.GetTypeFromProgID("UPNP.UPnPDeviceFinder");
            Type deviceType = Type.GetTypeFromProgID("UPNP.UPnPDevices");
            if (deviceFinderType == null)
            {
                LOG.Debug("UPNP.UPnPDeviceFinder is empty");
            }
            else
            {
                // create the object of UPnPDeviceFinder
                // create the list of InternetGatewayDevice
                object upnpD_dev_Finder = Activator.CreateInstance(deviceFinderType);
                // FindByType is dispatched by member name on the COM object, so the UPnPDevices
                // type only serves as the entry point for late binding; 0 is the flags argument.
                object upnpD_dev_col = deviceType.InvokeMember("FindByType", BindingFlags.InvokeMethod, null, upnpD_dev_Finder, new object[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", 0 });
                // Count is read before enumerating, so an empty result leaves the router fields
                // untouched.
                if ((upnpD_dev_col != null) && ((int)deviceType.InvokeMember("Count", BindingFlags.GetProperty, null, upnpD_dev_col, null) > 0))
                {
                    // check if the device list has any specific upnp device, return the first match
                    object device = null;
                    if (upnpD_dev_col is System.Collections.IEnumerable)
                    {
                        foreach (object d in (upnpD_dev_col as System.Collections.IEnumerable))
                        {
                            device = d;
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
        /// Reads one named property from a UPnP device by late binding. Any failure, including a
        /// value that is not a string, is logged and yields an empty string.
        /// </summary>
        private string GetRouterProperty(object upnpDevice, string property)
        {
            try
            {
                return (string)Type.GetTypeFromProgID("UPNP.UPnPDevice").InvokeMember(property, BindingFlags.GetProperty, null, upnpDevice, null);
            }
            catch (Exception ex)
            {
                LOG.DebugFormat("Exception getting router property '{0}': {1}", property, ex.Message);
            }

            return string.Empty;
        }


        /// <summary>
        /// Reads Win32_NetworkAdapter rows into NetworkAdapterData and can fail in two ways. If the
        /// query cannot be created, it logs, writes a warning event and returns an empty list. If
        /// reading rows throws, it logs and returns null, discarding rows already read. Empty
        /// Manufacturer, NetConnectionID, PhysicalAdapter, AdapterType and ProductName become NA,
        /// while PnPDeviceId is kept as read.
        /// </summary>
        private List<NetworkAdapterData> GetNetworkAdapter()
        {
            List<NetworkAdapterData> data = new List<NetworkAdapterData>();
            ProviderDataQuery nw_adopter_reader;
            try
            {
                nw_adopter_reader = GetWMIQuery();
            }
            catch (Exception ex)
            {
                string message = "Error while fetching values from Network Adapter WMI: " + ex.Message;
                LOG.Warn(message, ex);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.NetworkWMIQueryFailureError_Event);
                return new List<NetworkAdapterData>();
            }
            try
            {
                while (nw_adopter_reader.MoveNext())
                {
                    NetworkAdapterData aData = new NetworkAdapterData();

                    string name = nw_adopter_reader.ReadString("Name");
                    // Names are trimmed and lowercased so they match the interface descriptions,
                    // which are normalised the same way in GetNetworkAdapterDataInfo.
                    aData.Name = !string.IsNullOrEmpty(name) ? name.Trim().ToLower() : name;

                    aData.PnPDeviceId = nw_adopter_reader.ReadString("PNPDeviceID");

                    string manufacturer = nw_adopter_reader.ReadString("Manufacturer");
                    aData.Manufacturer = string.IsNullOrEmpty(manufacturer) ? "NA" : manufacturer;

                    string connection_id = nw_adopter_reader.ReadString("NetConnectionID");
                    aData.NetConnectionID = string.IsNullOrEmpty(connection_id) ? "NA" : connection_id;

                    string physical_adopter = nw_adopter_reader.ReadString("PhysicalAdapter");
                    aData.PhysicalAdapter = string.IsNullOrEmpty(physical_adopter) ? "NA" : physical_adopter;

                    string adopter_type = nw_adopter_reader.ReadString("AdapterType");
                    aData.AdapterType = string.IsNullOrEmpty(adopter_type) ? "NA" : adopter_type;

                    string product = nw_adopter_reader.ReadString("ProductName");
                    aData.ProductName = string.IsNullOrEmpty(product) ? "NA" : product;

                    data.Add(aData);
                }
            }
            catch (Exception ex)
            {
                string message = "Error while MoveNext API from Network Adapter WMI: " + ex.Message;
                LOG.Warn(message, ex);
                data = null;
            }

            return data;
        }

        /// <summary>
        /// Returns the enum name, or the configured name for a code in the map. For example, an
        /// interface type with value 53 has no enum name, so ToString yields "53" and the default
        /// map turns it into OpenVPNConnection. UnknownNetworkIntTypes runs, and reads the
        /// configuration, once for the check and again for the lookup.
        /// </summary>
        private string GetNetworkInterfaceType(NetworkInterfaceType type)
        {
            string supportedNetIntType = type.ToString();
            if (UnknownNetworkIntTypes().ContainsKey(supportedNetIntType))
            {
                return UnknownNetworkIntTypes()[supportedNetIntType];
            }
            else
            {
                return type.ToString();
            } 
        }
        #endregion
    }
}
