/*
 * Checks that NetworkProcessMonitor turns each entry of app-latency.json into one record tagged
 * with a hash of the default-route interface name, that it yields nothing when the publisher it
 * was notified by knows no connected adapter, and that its records compare by value.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Providers.Network;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class NetworkProcessMonitorTests
    {
        /// <summary>
        /// Two apps: teams.exe with latency 12 and jitter 3.5, and zoom.exe with 40 and 7.
        /// </summary>
        private static void WriteTwoApps(string root)
        {
            TestEnvironment.WriteStubData(root, "app-latency.json", JArray.Parse("[{'CharAppName':'teams.exe','latency':12,'Jitter':3.5},{'CharAppName':'zoom.exe','latency':40,'Jitter':7}]"));
        }

        [Fact]
        public void RunGivesOneRecordPerAppTaggedWithTheDefaultRouteInterfaceHash()
        {
            WriteTwoApps(TestEnvironment.Prepare());
            // Takes the interface column of the first /proc/net/route row whose destination is
            // 00000000, the default route, or an empty string when no such row exists.
            string defaultRouteInterface = File.ReadLines("/proc/net/route").Skip(1).Select(x => x.Split('\t')).Where(x => x[1] == "00000000").Select(x => x[0]).FirstOrDefault() ?? string.Empty;
            // The expected tag is the SHA-256 of that name's UTF-8 bytes, written as lowercase
            // hex.
            string expectedHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(defaultRouteInterface))).ToLowerInvariant();
            NetworkProcessMonitor monitor = new NetworkProcessMonitor();
            monitor.Setup();
            // The shared publisher is started after Setup and stopped in finally, so it is not
            // left running for later tests.
            NetworkAdapterDataPublisher.Instance.Start();
            try
            {
                var records = monitor.Run();

                // After a single run each app has SamplePoints 1 and LatencySamples equal to its
                // latency, 12 and 40.
                Assert.Equal(new[] { "teams.exe 12 3.5 12 1", "zoom.exe 40 7 40 1" }, records.Select(x => $"{x.ProcessName} {x.Latency} {x.Jitter} {x.LatencySamples} {x.SamplePoints}"));
                Assert.All(records, x => Assert.Equal(expectedHash, x.NetworkNameHash));
            }
            finally
            {
                NetworkAdapterDataPublisher.Instance.Stop();
                monitor.Close();
            }
        }

        [Fact]
        public void RunIsEmptyWhenThePublisherKnowsNoConnectedAdapter()
        {
            WriteTwoApps(TestEnvironment.Prepare());
            NetworkProcessMonitor monitor = new NetworkProcessMonitor();

            // A new publisher that was never started is passed in, so despite the two apps written
            // above no records may come out.
            monitor.Notified(new NetworkAdapterDataPublisher());

            Assert.Empty(monitor.Run());
        }

        [Fact]
        public void RecordsDifferingOnlyInLatencyDifferInEqualityAndHash()
        {
            // ProcessName is null, so Equals and GetHashCode must cope with a null name; only
            // Latency differs between 10 and 20.
            Func<double, NetworkProcessMonitorDataClass> record = latency => new NetworkProcessMonitorDataClass { ProcessName = null, Latency = latency, Jitter = 2, SamplePoints = 1 };

            Assert.Equal(record(10), record(10));
            Assert.Equal(record(10).GetHashCode(), record(10).GetHashCode());
            Assert.NotEqual(record(10), record(20));
            // Unequal hash codes are not required in general, but this test expects latency to
            // feed into the hash.
            Assert.NotEqual(record(10).GetHashCode(), record(20).GetHashCode());
        }
    }
}
