/*
 * Records network outages as two files keyed by transaction ID. A Disconnected event captures the
 * matching adapter's details into a snapshot file. A later Connected event for the same
 * transaction reads that snapshot back and measures how long the connection was down. If the gap
 * is over three seconds, it writes a final payload file; either way, the snapshot is then deleted.
 * A Connected event with no earlier snapshot does nothing. A single static lock runs the handling
 * of one message at a time across all instances, so snapshot writes and reads never overlap.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Net.NetworkInformation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    /// <summary>
    /// The attribute and any other code read the same "7.63" key through this constant.
    /// </summary>
    [DataClassKey(NetworkOutageDataClass.DataClassKey)]
    public class NetworkOutageDataClass : DataClass
    {
        public const string DataClassKey = "7.63";

        [JsonProperty("1")]
        public string AdapterName { get; set; }

        [JsonProperty("2")]
        public string Type { get; set; }

        [JsonProperty("3")]
        public string Description { get; set; }

        [JsonProperty("4")]
        public string NetworkName { get; set; }

        [JsonProperty("5")]
        public string NetworkNameSha256Hash { get; set; }

        /// <summary>
        /// Defaults to the Undefined enum name, so a record built without Wi-Fi details still
        /// carries a network type.
        /// </summary>
        [JsonProperty("6")]
        public string NetworkType { get; set; } = NetworkTypeEnum.Undefined.ToString();

        [JsonProperty("7")]
        public string PnPDeviceId { get; set; }

        [JsonProperty("8")]
        public uint DisconnectionTime { get; set; }

        [JsonProperty("9")]
        public uint DisconnectionCode { get; set; }

        public override string ClassVersion => "2.1";

        /// <summary>
        /// Set at construction. When the snapshot is written, it is overwritten with the
        /// Disconnected event's time, and the outage length is measured from it.
        /// </summary>
        public override DateTime DateTime { get; set; } = DateTime.Now;

        protected bool Equals(NetworkOutageDataClass obj)
        {
            // Compares with the string == operator, which is ordinal and null-safe. DateTime is
            // left out, so records from different moments with the same values are equal.
            return AdapterName == obj.AdapterName && Type == obj.Type && Description == obj.Description && NetworkName == obj.NetworkName && NetworkNameSha256Hash == obj.NetworkNameSha256Hash && NetworkType == obj.NetworkType && PnPDeviceId == obj.PnPDeviceId && DisconnectionTime == obj.DisconnectionTime && DisconnectionCode == obj.DisconnectionCode;
        }

        public override int GetHashCode()
        {
            // Each field is mixed in as hash*-1521134295 + fieldHash, starting from a fixed seed.
            // EqualityComparer<string>.Default gives a fixed value for null, so null names are
            // handled.
            unchecked {var hashCode = -1088571613;hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(AdapterName);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Type);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Description);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(NetworkName);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(NetworkNameSha256Hash);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(NetworkType);hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(PnPDeviceId);hashCode = (hashCode * -1521134295) + DisconnectionTime.GetHashCode();hashCode = (hashCode * -1521134295) + DisconnectionCode.GetHashCode();return hashCode; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((NetworkOutageDataClass) obj);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Any exception while building the report is appended as an "Error" line, so ToString
            // still returns the text gathered so far.
            try {
                sb.AppendLine("Network outage Connection information");
                sb.AppendLine("   AdapterName             :: " + AdapterName);
                sb.AppendLine("   AdapterType             :: " + Type);
                sb.AppendLine("   AdapterDescription      :: " + Description);
                sb.AppendLine("   SSIDName                :: " + NetworkName);
                sb.AppendLine("   SSIDHash                :: " + NetworkNameSha256Hash);
                sb.AppendLine("   NetworkType             :: " + NetworkType);
                sb.AppendLine("   PnPDeviceId             :: " + PnPDeviceId);
                sb.AppendLine($"   DisconnectionTime       :: {DisconnectionTime}");
                sb.AppendLine($"   DisconnectionCode       :: {DisconnectionCode}");
                sb.AppendLine($"   EventDate               :: {DateTime}");
            }
            catch (Exception e) { sb.AppendLine("Error :: " + e.Message); }



            return sb.ToString();
        }
    }

    /// <summary>
    /// Receives outage event models as a Subscriber and turns them into the snapshot and
    /// final-payload files described above. INetworkOfficeType supplies the Wi-Fi classification
    /// used for NetworkName and NetworkType.
    /// </summary>
    public class NetworkOutageMonitor : Subscriber, INetworkOfficeType
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkOutageMonitor));
        private static readonly IEventLog EventLog = EventLogManager.GetEventLogWrapper(typeof(NetworkOutageMonitor));
        /// <summary>
        /// This lock is static, so even several monitor instances process messages one at a time.
        /// This keeps a Connected event from reading a snapshot that a Disconnected event is still
        /// writing.
        /// </summary>
        private static readonly object _opsMutex = new object();
        public override string Name => "NetworkOutageMonitor";

        public NetworkOutageMonitor()
        {
        }

        public override Type DataClassType => typeof(NetworkOutageDataClass);

        public override Type MonitorModel => typeof(NetworkOutageEventModel);

        public override void AfterSubscribe() { LOG.Info("'" + Name + "' AfterSubscribe called.."); }

        public override void DeleteSnapshotOnTaskCancel() { LOG.Info("'" + Name + "' after DeleteSnapshotOnTaskCancel called.."); }

        public override void ProcessMessage(MonitorModel message)
        {
            lock (_opsMutex)
            {
                try
                {
                    LOG.Info($"Init Network Outage event processing task");
                    // A null message, or one of another model type, is logged and ignored rather
                    // than thrown.
                    if (message == null) { LOG.Debug($"No MonitorModel found to process, skip.."); return; }
                    NetworkOutageEventModel model = message as NetworkOutageEventModel;
                    if (model == null) { LOG.Warn("NetworkOutageEventModel instance can't be NULL/Empty"); return; }
                    var transactionEvent = model.OutageTransaction;
                    LOG.Debug($"Network outage of type '{model.OutageEventType}' for transaction id '{transactionEvent?.TransactionID}'");
                    // Only the Disconnected and Connected types are handled, and any other value
                    // falls through silently. Both paths take the message's EventTime, which is
                    // what the outage length is measured between.
                    if (model.OutageEventType == NetworkOutageEventTypeEnum.Disconnected) { StoreNetworkOutageEvent(model, transactionEvent, message.EventTime); }
                    else if (model.OutageEventType == NetworkOutageEventTypeEnum.Connected) { StoreNetworkOutageFinalPayload(transactionEvent, message.EventTime); }
                }
                catch (Exception e) { LOG.Warn($"Error in [ProcessMessage]. Exception :: {e}"); }
            }
        }

        private void StoreNetworkOutageFinalPayload(NetworkOutageTransaction transactionEvent, DateTime eventTime)
        {
            try {
                LOG.Info($"Start generating network outage final payload");
                // The Connected path finds the snapshot only by the transaction ID that the
                // Disconnected path used in the same folder. Without a prior Disconnected event,
                // the method returns at the existence check.
                FileInfo outageFi = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageSnapshotData, $"{transactionEvent?.TransactionID}.dat"));
                bool isDataFileFound = outageFi != null && outageFi.Exists;
                LOG.Debug($"Outage Snapshot '{outageFi}' file found :: [{isDataFileFound}]");
                EventLog.LogWindowsEventInformation($"Outage Snapshot '{outageFi}' file found :: [{isDataFileFound}]", Commons.Objects.WindowsEventCodes.NetworkOutageSnapShot);
                // Nothing is deleted on this early return, because no snapshot exists.
                if (!isDataFileFound) { return; }
                var outageDC = JsonConvert.DeserializeObject<NetworkOutageDataClass>(outageFi.ReadLineWithPermission(true, false));
                LOG.Debug($"'{outageFi}' data Deserialize successfully -> [{outageDC != null}]");
                if (outageDC != null)
                {
                    // Example: a snapshot stamped 10:00:00.000 and a Connected time of
                    // 10:00:05.250 give 5250 ms.
                    outageDC.DisconnectionTime = (uint)(eventTime - outageDC.DateTime).TotalMilliseconds;
                    LOG.Info($"TimeSpan.FromSeconds(3).TotalMilliseconds :'{TimeSpan.FromSeconds(3).TotalMilliseconds}' outageDC.DisconnectionTime: [{outageDC.DisconnectionTime}]");
                    // Only outages longer than 3000 ms produce a payload. A gap of 2000 ms, or
                    // exactly 3000 ms, is dropped, and its snapshot is still deleted below.
                    if (outageDC.DisconnectionTime > TimeSpan.FromSeconds(3).TotalMilliseconds)
                    {
                        var payload = outageDC.ConvertToJObject();
                        bool isValidPayload = payload != null && payload.HasValues == true;
                        LOG.Debug($"Network outage final payload has valid data -> '{isValidPayload}'");
                        if (isValidPayload)
                        {
                            FileInfo outageFinalPayloadFi = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageFinalPayloadData, $"{transactionEvent?.TransactionID}.dat"));
                            bool isPayloadStored = FileSystemUtils.WriteLine(outageFinalPayloadFi, payload.ToString(), false, true, false);
                            LOG.Info($"Network outage final-payload at '{outageFinalPayloadFi}' saved status [{isPayloadStored}]");
                        }
                        else { LOG.Warn($"No valid NetworkOutage final payload."); }
                    }
                }
                // Runs for a short outage, for an empty payload, and when deserialization gives
                // null, so each transaction's snapshot is used once. An exception thrown before
                // this line skips the delete, and the file stays on disk.
                FileSystemUtils.DeleteFile(outageFi);
                LOG.Debug("Network final-payload process snapshot exit..");
            }
            catch (Exception ex) { LOG.Warn($"Error in [StoreNetworkOutageFinalPayload]. Exception :: {ex}"); }
        }

        private void StoreNetworkOutageEvent(NetworkOutageEventModel eventModel, NetworkOutageTransaction transactionEvent, DateTime eventTime)
        {
            try {
                ConnectedNetworkAdapter networkCon = eventModel?.NetworkConnection;
                if (networkCon == null) { LOG.Info("No Network Outage Connection information found..!!"); return; }
                LOG.Info("Valid network connection found that have outage snapshot data");
                StringBuilder networkAdapterIdSb = new StringBuilder();
                networkAdapterIdSb.Append(networkCon.AdapterId);
                // Makes the ID match the braced, lowercase form it is compared with. For example,
                // "ABC-1" becomes "{abc-1}", and "{ABC-1}" becomes "{abc-1}".
                if (!networkAdapterIdSb.ToString().StartsWith("{"))
                    networkAdapterIdSb.Insert(0, "{");
                if (!networkAdapterIdSb.ToString().EndsWith("}"))
                    networkAdapterIdSb.Insert(networkAdapterIdSb.Length, "}");
                string networkAdapterId = networkAdapterIdSb.ToString().ToLower();
                LOG.Info("Network outage adapter id " + networkAdapterId);
                var networkAdapterDataExtractorV2 = new NetworkAdapterDataExtractorV2(LOG, EventLog);
                // The Win32 adapter list is fetched once, before the loop, and then passed to
                // GetNetworkAdapterDataInfo for the matching adapter.
                var adaptersWin32 = networkAdapterDataExtractorV2.GetViaWin32NetworkAdapter();
                // Each interface's Id is lowercased for the comparison. Only the first match is
                // used, because every path after a match ends in break.
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    LOG.Debug("Checking for adapter-id :: '" + adapter.Id + "'");
                    if (adapter.Id.ToLower() != networkAdapterId) { LOG.Debug("Skip for adapter-id :: '" + adapter.Id + "'"); continue; }
                    else { LOG.Debug("Processing for adapter-id :: '" + adapter.Id + "'"); }

                    var ssid = networkCon.ProfileName;
                    LOG.Debug("Connected Network Ssid :: '" + ssid + "'");

                    // NetworkName is set only when this returns true. The SSID hash is computed
                    // from the profile name either way. When the call fails, NetworkType is the
                    // enum's ToString name; otherwise it is the enum's description text.
                    bool isWiFiOk = this.GetNetworkOfficeType(networkCon, out NetworkOfficeTypeInfo officeResult, LOG, EventLog);
                    NetworkOutageDataClass outageDC = new NetworkOutageDataClass() 
                    { 
                        NetworkName = isWiFiOk ? officeResult?.SSID : null, 
                        Description = adapter.Description, 
                        NetworkNameSha256Hash = networkAdapterDataExtractorV2.GetSsidSha256Hash(ssid), 
                        AdapterName = adapter.Name, 
                        Type = adapter.NetworkInterfaceType.ToString(), 
                        DateTime = eventTime, 
                        DisconnectionCode = eventModel.ConnectivityCode, 
                        NetworkType = !isWiFiOk ? NetworkTypeEnum.Undefined.ToString() : (officeResult?.NetworkType ?? NetworkTypeEnum.Undefined).GetDescription(LOG) 
                    };

                    // outageDC is passed by ref, so this call can fill in or replace the record
                    // before it is logged and serialized.
                    this.GetNetworkAdapterDataInfo(networkAdapterDataExtractorV2, adapter, networkCon, adaptersWin32, ref outageDC, LOG, EventLog);
                    LOG.Debug(outageDC.ToString());
                    // With no transaction, the record is built and logged but not saved, because
                    // there is no ID to name the file with.
                    if (transactionEvent == null) { break; }
                    FileInfo outageSnapshotFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageSnapshotData, $"{transactionEvent.TransactionID}.dat"));
                    // The snapshot is written as indented JSON and later read back by
                    // StoreNetworkOutageFinalPayload using the same transaction-named path.
                    bool isDataStored = FileSystemUtils.WriteLine(outageSnapshotFile, JsonConvert.SerializeObject(outageDC, Formatting.Indented), false, true, false);
                    LOG.Info($"Network outage snapshot at '{outageSnapshotFile}' saved status [{isDataStored}]");
                    break;
                }
                LOG.Debug("Network Outage snapshot process exit..");
            }
            catch (Exception e) { LOG.Warn($"Error in [StoreNetworkOutageEvent]. Exception :: {e}"); }
        }
    }
}
