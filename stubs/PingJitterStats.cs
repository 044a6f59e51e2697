// Stand-in for the per-application latency component: the entries are read from app-latency.json.
using IXVEVO.TouchpointAnalyticsClient.Stubs;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.Net.NetworkInformation
{
    public class PingJitterStats
    {
        public struct _APP_LATENCY_AND_JITTER
        {
            public string CharAppName;
            public double latency;
            public double Jitter;
        }

        public _APP_LATENCY_AND_JITTER[] GetPingJitterStats()
        {
            return StubData.ReadArray("app-latency.json").ToObject<_APP_LATENCY_AND_JITTER[]>();
        }
    }
}
