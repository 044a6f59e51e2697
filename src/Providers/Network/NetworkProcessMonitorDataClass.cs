/*
 * Defines the serialised record for per-application latency and jitter under class key 7.74, using
 * short numeric JSON property names. MonitorGroup, ProcessName and NetworkNameHash carry GroupBy.
 * The statistic attributes say how values combine: Latency and Jitter as means, LastRecordedTime
 * as a maximum, SamplePoints as a sample count, and the two sample strings as sample lists.
 * Equality compares all ten properties, and ToString joins them with semicolons for logging.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    /// <summary>
    /// The attribute key repeats the ClassID value returned below.
    /// </summary>
    [DataClassKey("7.74")]
    public class NetworkProcessMonitorDataClass : MonitorDataClass
    {
        public override string ClassVersion => "1.0";
        public override string ClassID => "7.74";

        /// <summary>
        /// Together with ProcessName and NetworkNameHash, this forms the grouping key, so samples
        /// for one process on one network hash in one group combine into a single statistic.
        /// </summary>
        [GroupBy]
        [JsonProperty(PropertyName = "1")]
        public string MonitorGroup { get; set; }

        [JsonProperty(PropertyName = "2")]
        public string Source { get; set; }

        [GroupBy]
        [JsonProperty(PropertyName = "3")]
        public string ProcessName { get; set; }

        [Mean("4")]
        public double Latency { get; set; }

        [Mean("5")]
        public double Jitter { get; set; }

        [GroupBy]
        [JsonProperty(PropertyName = "6")]
        public string NetworkNameHash { get; set; }

        /// <summary>
        /// Serialised with the client's own date converter instead of Newtonsoft's default date
        /// format.
        /// </summary>
        [Max("7", Commons.Statistic.Attribute.StatisticsAttrTypeEnum.DataType)]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime LastRecordedTime { get; set; }

        /// <summary>
        /// NetworkProcessMonitor sets this to 1 on each new record, since every record starts from
        /// a single ping and jitter sample.
        /// </summary>
        [SampleCount("8")]
        public int SamplePoints { get; set; }

        [SampleList("9")]
        public string LatencySamples { get; set; }

        [SampleList("10")]
        public string JitterSamples { get; set; }

        public override string ToString()
        {
            return $"{MonitorGroup}; {Source}; {ProcessName}; {Latency}; {Jitter}; {NetworkNameHash}; {LastRecordedTime}; {SamplePoints}; {LatencySamples}; {JitterSamples}";
        }
        /// <summary>
        /// Compares every property, with Latency and Jitter compared by exact double equality, so
        /// two records are equal only if all ten values match.
        /// </summary>
        protected bool Equals(NetworkProcessMonitorDataClass other)
        {
            return string.Equals(MonitorGroup, other.MonitorGroup) &&
                   string.Equals(Source, other.Source) &&
                   string.Equals(ProcessName, other.ProcessName) &&
                   Latency == other.Latency &&
                   Jitter == other.Jitter &&
                   string.Equals(NetworkNameHash, other.NetworkNameHash) &&
                   Equals(LastRecordedTime, other.LastRecordedTime) &&
                   SamplePoints == other.SamplePoints &&
                   string.Equals(LatencySamples, other.LatencySamples) &&
                   string.Equals(JitterSamples, other.JitterSamples);
        }

        /// <summary>
        /// Requires the exact same runtime type, so an instance of a derived class never equals a
        /// base instance even when all fields match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((NetworkProcessMonitorDataClass)obj);
        }

        /// <summary>
        /// Folds the fields together by multiplying by 397 and XOR-ing, inside unchecked so that
        /// int overflow wraps instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = MonitorGroup != null ? MonitorGroup.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Source != null ? Source.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProcessName != null ? ProcessName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Latency.GetHashCode();
                hashCode = (hashCode * 397) ^ Jitter.GetHashCode();
                hashCode = (hashCode * 397) ^ (NetworkNameHash != null ? NetworkNameHash.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ LastRecordedTime.GetHashCode();
                hashCode = (hashCode * 397) ^ SamplePoints.GetHashCode();
                hashCode = (hashCode * 397) ^ (LatencySamples != null ? LatencySamples.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (JitterSamples != null ? JitterSamples.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
