/*
 * Produces per-application latency and jitter records for the network the device is currently
 * connected to. Setup and Close attach and detach the class from the network adapter publisher.
 * Each notification stores the publisher's connected-adapter map in static state and clears the
 * cached WMI adapter list. Run builds a V2 extractor and calls ProcessNetworkProcessMonitorData,
 * which takes the same lock as Notified, reads that map, picks the primary connected adapter's
 * profile name and turns each ping and jitter entry into a one-sample record tagged with the hash
 * of that name. Until a notification supplies at least one connected adapter, Run returns an empty
 * list.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Exception;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper.Extensions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using IXVEVO.TouchpointAnalyticsClient.Commons.WMI.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    public class NetworkProcessMonitor : Provider, IServiceMonitorModule<List<NetworkProcessMonitorDataClass>>, ISubscriber<NetworkAdapterDataPublisher>, IRouteIpV4, INetworkOfficeType
    {
        /// <summary>
        /// Shared by Notified and ProcessNetworkProcessMonitorData so that a notification cannot
        /// swap the adapter map or reset the adapter cache while a collection pass is reading them;
        /// because it is static, it serialises these calls across all instances.
        /// </summary>
        private static readonly object _opsMutex = new object();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkProcessMonitor));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(NetworkProcessMonitor));
        /// <summary>
        /// Cached Win32_NetworkAdapter results, where null means load again on the next pass;
        /// Notified resets it so that each change in connected adapters forces one fresh WMI read.
        /// </summary>
        private static List<NetworkAdapterData> _networkAdapters = null;
        /// <summary>
        /// Latest connected-adapter map taken from the publisher; only Notified assigns it, so it
        /// stays null until the first notification arrives.
        /// </summary>
        private static ConcurrentDictionary<string, ConnectedNetworkAdapter> _connectedNetworkPairs = null;
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.NetworkProcessMonitorProviderGeneralError;
        public override string Name => "NetworkProcessMonitor";
        public override Type DataClassType => typeof(NetworkProcessMonitorDataClass);
        /// <summary>
        /// Without this registration nothing in this class fills the connected-adapter map, so Run
        /// keeps returning an empty list.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void Setup()
        {
            NetworkAdapterDataPublisher.Instance.Attach(this);
        }
        [ExcludeFromCodeCoverage]
        public void Close()
        {
            NetworkAdapterDataPublisher.Instance.Detach(this);
        }
        public List<NetworkProcessMonitorDataClass> Run()
        {
            return ProcessNetworkProcessMonitorData(new NetworkAdapterDataExtractorV2(LOG, _eventLog));
        }
        /// <summary>
        /// Adds nothing through the provider collection path; records of this type come only from
        /// Run.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {

        }
        /// <summary>
        /// Returns an empty list when the extractor is null, when no connected adapters are known,
        /// or when the first step throws. Any exception is logged and written to the event log as a
        /// WMI query failure, and records already added before it are still returned.
        /// </summary>
        public List<NetworkProcessMonitorDataClass> ProcessNetworkProcessMonitorData(INetworkAdapterDataExtractorV2 extractorV2)
        {
            PingJitterStats._APP_LATENCY_AND_JITTER[] pingJitterStats;
            List<NetworkProcessMonitorDataClass> monitorDataObject;
            lock (_opsMutex)
            {
                monitorDataObject = new List<NetworkProcessMonitorDataClass>();
                try
                {
                    if (extractorV2 == null) return monitorDataObject;
                    // Treats a map that was never set as empty, so the count check below also
                    // covers the case where no notification has arrived yet.
                    var connectedNetworkPairs = _connectedNetworkPairs ?? new ConcurrentDictionary<string, ConnectedNetworkAdapter>();
                    if (connectedNetworkPairs.Count <= 0)
                    {
                        LOG.Debug("No Connected network information found");
                        _eventLog.LogWindowsEventWarning("No Connected network information found", WindowsEventCodes.NetworkProcessMonitorProviderNoConnectedAdapterDataError);
                        return monitorDataObject;
                    }
                    // Queries WMI only when the cache was cleared; an empty or null result only
                    // logs a warning and does not stop the pass.
                    if (_networkAdapters == null) _networkAdapters = extractorV2.GetViaWin32NetworkAdapter();
                    if ((_networkAdapters?.Count ?? 0) <= 0)
                    {
                        LOG.Warn($"No Win32_NetworkAdapter wmi data found.");
                    }
                    LOG.Warn($"'{connectedNetworkPairs.Count}' NetworkProcessMonitor connected adapters found ");
                    var ssid = string.Empty;
                    // If no primary adapter is chosen, ssid stays empty and every record is tagged
                    // with the hash of an empty name rather than being skipped.
                    if (connectedNetworkPairs.Count >= 1 && this.GetPrimaryConnectedAdapter(connectedNetworkPairs, out ConnectedNetworkAdapter connectedAdapter, LOG, _eventLog))
                    {
                        ssid = connectedAdapter.ProfileName;
                    }
                    // Each entry becomes exactly one record: SamplePoints is 1 and both
                    // sample-list strings hold that single value as text in the current culture's
                    // format, so a latency of 12 gives LatencySamples "12".
                    pingJitterStats = new PingJitterStats().GetPingJitterStats();
                    if (pingJitterStats != null)
                    {
                        foreach (var appLatencyJitter in pingJitterStats)
                        {
                            var networkProcessMonitorDataClass = new NetworkProcessMonitorDataClass
                            {
                                Jitter = appLatencyJitter.Jitter,
                                Latency = appLatencyJitter.latency,
                                ProcessName = appLatencyJitter.CharAppName,
                                JitterSamples = appLatencyJitter.Jitter.ToString(),
                                LatencySamples = appLatencyJitter.latency.ToString(),
                                SamplePoints = 1,
                                NetworkNameHash = extractorV2.GetSsidSha256Hash(ssid)
                            };
                            monitorDataObject.Add(networkProcessMonitorDataClass);
                            LOG.Debug("NetworkProcessMonitorData Data Collected:: " + networkProcessMonitorDataClass.ToString());
                        }
                    }
                }
                catch (Exception exception)
                {
                    var message = $"Error occurred while extracting data for Network Process Monitor: {exception.Message}";
                    LOG.Error(message, exception);
                    _eventLog.LogWindowsEventError(message, WindowsEventCodes.NetworkProcessMonitorProviderWMIQueryFailureError);
                }
                return monitorDataObject;
            }
        }
        /// <summary>
        /// Only a NetworkAdapterDataPublisher updates state and other publisher types are ignored;
        /// errors are logged and not passed back to the publisher.
        /// </summary>
        public void Notified(IPublisher<NetworkAdapterDataPublisher> publisher)
        {
            lock (_opsMutex)
            {
                try
                {
                    if (publisher is NetworkAdapterDataPublisher networkAdapterDataPublisher)
                    {
                        _connectedNetworkPairs = networkAdapterDataPublisher.ConnectedAdapters;
                        // Clearing the cache makes the next collection pass read the WMI adapter
                        // list again, so it matches the new set of connected adapters.
                        _networkAdapters = null;
                    }
                }
                catch (Exception exception)
                {
                    LOG.Error($"NetworkProcessMonitor Notified Error :: {exception}");
                }
            }
        }
    }
}
