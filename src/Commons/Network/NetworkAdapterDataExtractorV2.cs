/*
 * Reads every Win32_NetworkAdapter row through ProviderDataQuery into NetworkAdapterData, and
 * hashes SSIDs. Names are trimmed and lower-cased so they can be matched against a lower-cased
 * interface description in GetNetworkAdapterDataInfo. Empty optional fields become "NA". Query
 * failures are logged and reported as a Windows event instead of being thrown.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.WMI.Win32;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.WMI.Win32
{
    public interface INetworkAdapterDataExtractorV2
    {
        List<NetworkAdapterData> GetViaWin32NetworkAdapter();

        string GetSsidSha256Hash(string ssid);
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Network
{
    public class NetworkAdapterDataExtractorV2 : INetworkAdapterDataExtractorV2
    {
        private readonly ILog _log;
        private readonly IEventLog _eventLog;

        public NetworkAdapterDataExtractorV2(ILog log, IEventLog eventLog)
        {
            _log = log;
            _eventLog = eventLog;
        }

        public List<NetworkAdapterData> GetViaWin32NetworkAdapter()
        {
            // Created before the try, so a failure partway through still returns the rows read up
            // to that point.
            List<NetworkAdapterData> networkAdapters = new List<NetworkAdapterData>();
            try
            {
                ProviderDataQuery query = new ProviderDataQuery("SELECT * FROM Win32_NetworkAdapter");
                while (query.MoveNext())
                {
                    string name = query.ReadString("Name");
                    networkAdapters.Add(new NetworkAdapterData
                    {
                        Name = !string.IsNullOrEmpty(name) ? name.Trim().ToLower() : name,
                        PnPDeviceId = query.ReadString("PNPDeviceID"),
                        Manufacturer = OrNA(query.ReadString("Manufacturer")),
                        NetConnectionID = OrNA(query.ReadString("NetConnectionID")),
                        PhysicalAdapter = OrNA(query.ReadString("PhysicalAdapter")),
                        AdapterType = OrNA(query.ReadString("AdapterType")),
                        ProductName = OrNA(query.ReadString("ProductName"))
                    });
                }
            }
            catch (System.Exception e)
            {
                string errorMsg = "Error while reading Win32_NetworkAdapter: " + e.Message;
                _log.Warn(errorMsg, e);
                _eventLog.LogWindowsEventWarning(errorMsg, WindowsEventCodes.NetworkAdapterProviderWMIQueryFailureError);
            }
            return networkAdapters;
        }

        public string GetSsidSha256Hash(string ssid)
        {
            // A null SSID is hashed as the empty string. The UTF-8 bytes are hashed with SHA-256,
            // which always yields 64 lowercase hex characters.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(ssid ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string OrNA(string value)
        {
            // Both null and "" map to "NA".
            return string.IsNullOrEmpty(value) ? "NA" : value;
        }
    }
}
