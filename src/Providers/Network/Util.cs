/*
 * Helpers for NetworkProvider. One takes the radio type from the text output of netsh wlan show
 * interfaces. The other copies adapter details from matching Win32_NetworkAdapter data onto a
 * NetworkDataClass, pairing a trimmed, lowercased interface description with adapter names that
 * GetNetworkAdapter normalised the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Network;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    public static class Util
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Util));
        /// <summary>
        /// Runs netsh synchronously and reads all of its standard output before searching it. Only
        /// the first line containing Radio type is used, so with several wireless interfaces only
        /// the first one listed is reported.
        /// </summary>
        internal static string GetRadioType()
        {
            using Process process = new Process()
            {
                StartInfo =
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                    Arguments = "wlan show interfaces ",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                }
            };

            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // The text after the last colon is returned untrimmed, so "Radio type : 802.11ac"
            // yields " 802.11ac" with its leading space. If no line matches, FirstOrDefault gives
            // null and Split throws; GetWifiInfo catches that and stores NULL.
            string radioType = lines.FirstOrDefault(l => l.Contains("Radio type")).Split(':').Last();
            // Close releases the process resources; the using declaration also disposes the
            // process when the method exits.
            process?.Close();
            return radioType;
        }

        /// <summary>
        /// On null data or an empty description, PnPDeviceId becomes Unknown and nothing else is
        /// set. Otherwise the first row whose Name equals the normalised description supplies six
        /// fields; for example, " Wireless Adapter " is compared as "wireless adapter". A row with
        /// a null Name makes Equals throw, and the catch also sets Unknown.
        /// </summary>
        internal static void GetNetworkAdapterDataInfo(List<NetworkAdapterData> data, ref NetworkDataClass ndc)
        {
            string description=ndc.Description;
            if (data == null || string.IsNullOrEmpty(description))
            {
                ndc.PnPDeviceId = "Unknown";
                string log = "GetNetworkAdapterDataInfo::Parameter validation failed so returning." +
                               "Description : " + description;
                LOG.Debug(log);
                return;
            }
            try
            {
                description = description.Trim().ToLower();
                NetworkAdapterData match = data.Where(x => x.Name.Equals(description)).FirstOrDefault();
                if (match != null)
                {
                    ndc.PnPDeviceId = match.PnPDeviceId;
                    ndc.Manufacturer = match.Manufacturer;
                    ndc.NetConnectionID = match.NetConnectionID;
                    ndc.PhysicalAdapter = match.PhysicalAdapter;
                    ndc.AdapterType = match.AdapterType;
                    ndc.ProductName = match.ProductName;
                }
                else
                {
                    ndc.PnPDeviceId = "Unknown";
                    LOG.Debug("Mismatch found between Win32_NetworkAdapter & Network Interface data.");
                }
            }
            catch (Exception ex)
            {
                ndc.PnPDeviceId = "Unknown";
                LOG.Warn("Exception in GetNetworkAdapterDataInfo", ex);
            }
        }
    }
}
