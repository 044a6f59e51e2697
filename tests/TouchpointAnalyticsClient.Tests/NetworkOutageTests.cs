/*
 * Drives the network outage path through files: a Disconnected event makes NetworkOutageMonitor
 * write a snapshot named after the transaction ID, a later Connected event for the same ID removes
 * that snapshot and may write a final payload, and NetworkOutageProvider then reads, reports and
 * deletes final payloads. Every test calls TestEnvironment.Prepare first, so each starts from a
 * new configuration file and a new stub data folder. The adapter test needs a real interface,
 * created with the ip tool, and passes without checking anything when that interface cannot be
 * created. The provider test runs two scans against one state file, so their order matters.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Providers.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class NetworkOutageTests
    {
        /// <summary>
        /// Passes each argument separately, so a name with braces needs no quoting; the result is
        /// true only for exit code 0, and any exception, such as the tool being absent, gives
        /// false.
        /// </summary>
        private static bool Ip(params string[] arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("ip") { RedirectStandardError = true };
                arguments.ToList().ForEach(startInfo.ArgumentList.Add);
                using Process process = Process.Start(startInfo);
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Where the monitor is expected to leave the final payload of a transaction: the final
        /// payload folder plus the transaction ID and .dat.
        /// </summary>
        private static string FinalPayload(Guid transactionId)
        {
            return Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageFinalPayloadData, transactionId + ".dat");
        }

        /// <summary>
        /// Builds a Connected event with only the transaction ID and time and no adapter, leaving
        /// the transaction ID as the only link to the earlier Disconnected event.
        /// </summary>
        private static NetworkOutageEventModel Connected(Guid transactionId, DateTime eventTime)
        {
            return new NetworkOutageEventModel { OutageEventType = NetworkOutageEventTypeEnum.Connected, OutageTransaction = new NetworkOutageTransaction { TransactionID = transactionId }, EventTime = eventTime };
        }

        [Fact]
        public void DisconnectedWritesSnapshotAndConnectedFiveSecondsLaterWritesFinalPayload()
        {
            TestEnvironment.Prepare();
            // The process ID modulo 100000 keeps the name at most nine characters, within the
            // Linux limit of 15 for interface names; process 1234567, for example, gives {ta34567}
            // with peer ta34567.
            string adapterName = "{ta" + Environment.ProcessId % 100000 + "}";
            // A veth pair is created so that an interface with this name exists while the monitor
            // handles the events; without permission or the ip tool the test returns here and
            // passes without asserting anything.
            if (!Ip("link", "add", adapterName, "type", "veth", "peer", "name", "ta" + Environment.ProcessId % 100000))
            {
                return;
            }
            try
            {
                NetworkOutageMonitor monitor = new NetworkOutageMonitor();
                Guid transactionId = Guid.NewGuid();
                DateTime disconnected = DateTime.Now;
                monitor.ProcessMessage(new NetworkOutageEventModel
                {
                    OutageEventType = NetworkOutageEventTypeEnum.Disconnected,
                    OutageTransaction = new NetworkOutageTransaction { TransactionID = transactionId },
                    NetworkConnection = new ConnectedNetworkAdapter { AdapterId = adapterName, ProfileName = "office" },
                    ConnectivityCode = 2,
                    EventTime = disconnected
                });
                // The Disconnected event alone must already have produced this snapshot before any
                // Connected event arrives.
                string snapshot = Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageSnapshotData, transactionId + ".dat");
                Assert.True(File.Exists(snapshot));

                // Five seconds after the disconnect; this gap should come back as
                // DisconnectionTime 5000, in milliseconds.
                monitor.ProcessMessage(Connected(transactionId, disconnected.AddSeconds(5)));

                Assert.False(File.Exists(snapshot));
                NetworkOutageDataClass payload = JsonConvert.DeserializeObject<NetworkOutageDataClass>(File.ReadAllText(FinalPayload(transactionId)));
                // Boxed values are compared with Equals, so the u suffixes matter: an int 5000
                // would not equal a uint field. ConnectivityCode 2 must reappear as
                // DisconnectionCode 2, and the name hash must be the one the extractor computes
                // for profile office.
                Assert.Equal(new object[] { adapterName, 5000u, 2u, new NetworkAdapterDataExtractorV2(null, null).GetSsidSha256Hash("office") },
                    new object[] { payload.AdapterName, payload.DisconnectionTime, payload.DisconnectionCode, payload.NetworkNameSha256Hash });
            }
            finally
            {
                // Deleting one end of a veth pair also removes its peer, so this one call cleans
                // up both interfaces, and it runs even when an assertion fails.
                Ip("link", "del", adapterName);
            }
        }

        [Fact]
        public void ConnectedWithoutSnapshotOrAfterThreeSecondsWritesNoFinalPayload()
        {
            TestEnvironment.Prepare();
            NetworkOutageMonitor monitor = new NetworkOutageMonitor();
            Guid shortOutage = Guid.NewGuid();
            DateTime disconnected = DateTime.Now;
            // The snapshot is written directly rather than through a Disconnected event, so this
            // test needs no real interface.
            string snapshot = Path.Combine(TouchpointAnalyticsClientConstants.NetworkOutageSnapshotData, shortOutage + ".dat");
            Directory.CreateDirectory(Path.GetDirectoryName(snapshot));
            File.WriteAllText(snapshot, JsonConvert.SerializeObject(new NetworkOutageDataClass { AdapterName = "eth0", DateTime = disconnected }, Formatting.Indented));
            Guid noSnapshot = Guid.NewGuid();

            // A 3-second outage: the snapshot is still removed, but unlike the 5-second case no
            // final payload may appear.
            monitor.ProcessMessage(Connected(shortOutage, disconnected.AddSeconds(3)));
            // A transaction with no snapshot must yield no payload, even 10 seconds after the
            // disconnect time.
            monitor.ProcessMessage(Connected(noSnapshot, disconnected.AddSeconds(10)));

            Assert.False(File.Exists(snapshot));
            Assert.False(File.Exists(FinalPayload(shortOutage)));
            Assert.False(File.Exists(FinalPayload(noSnapshot)));
        }

        [Fact]
        public void ProviderReportsPayloadsLongerThanMinimumDeletesThemAndSkipsFilesOlderThanLastScan()
        {
            // With a minimum of 3 seconds, the 3000 ms payload below sits exactly on it and must
            // not be reported, while 5000 ms must be.
            string root = TestEnvironment.Prepare(new JObject { ["MinDisconnectionTime"] = "00:00:03" });
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.NetworkOutageFinalPayloadData);
            // Writes a final payload under a new transaction ID and back-dates its last write time
            // by the given minutes, which decides whether a later scan treats it as older than the
            // previous one.
            Func<uint, int, string> writePayload = (disconnectionTime, minutesAgo) =>
            {
                string path = FinalPayload(Guid.NewGuid());
                File.WriteAllText(path, new NetworkOutageDataClass { AdapterName = "eth0", DisconnectionTime = disconnectionTime }.ConvertToJObject().ToString());
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
                return path;
            };
            // Both are dated 1 minute back; the first scan must report only 5000 and delete both.
            string[] firstFiles = { writePayload(5000, 1), writePayload(3000, 1) };
            // Written just after the first two, so dated a moment later while still about 1 minute
            // back, and kept locked during the first scan.
            string stillWritten = writePayload(7000, 1);
            NetworkOutageProvider provider = new NetworkOutageProvider();
            ProviderStateFile stateFile = new ProviderStateFile(Path.Combine(root, "NetworkOutage.state"));
            ListCollector first = new ListCollector();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, 543 years ahead, so a last-scan time that the
            // provider formatted or parsed with the current culture would throw off the age checks
            // of the second scan.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // FileShare.None keeps the provider from opening this file during the first scan, and
            // the test expects the file to be left in place rather than deleted.
            using (new FileStream(stillWritten, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                provider.CollectNewDataClasses(stateFile, first);
            }
            CultureInfo.CurrentCulture = culture;

            Assert.Equal(new uint[] { 5000 }, first.Collected.Cast<NetworkOutageDataClass>().Select(x => x.DisconnectionTime));
            Assert.DoesNotContain(firstFiles, File.Exists);
            Assert.True(File.Exists(stillWritten));

            // Dated 2 minutes back, earlier than every file the first scan handled: it must be
            // deleted without being reported.
            string olderThanLastScan = writePayload(6000, 2);
            // Dated now, newer than the first scan, so it must be reported.
            writePayload(4000, 0);
            ListCollector second = new ListCollector();

            provider.CollectNewDataClasses(stateFile, second);

            // The order is checked too: the file that was locked during the first scan comes
            // first, then the new one.
            Assert.Equal(new uint[] { 7000, 4000 }, second.Collected.Cast<NetworkOutageDataClass>().Select(x => x.DisconnectionTime));
            Assert.False(File.Exists(olderThanLastScan));
            // Every payload file, whether reported or skipped, ends up deleted.
            Assert.Empty(Directory.GetFiles(TouchpointAnalyticsClientConstants.NetworkOutageFinalPayloadData));
        }
    }
}
