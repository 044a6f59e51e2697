/*
 * Base for collected records, serialised to JSON through one shared Json.NET serializer. Its
 * resolver renames any property carrying a StatisticAttribute to that attribute's Name.
 * ConvertToJObject also puts a "DataClassKey" property first when the concrete type has
 * DataClassKeyAttribute. Program prints the result as one line per record.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public abstract class DataClass
    {
        /// <summary>
        /// Static, so the resolver's contract cache is built once per type and reused across all
        /// conversions.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new StatisticContractResolver() });

        public abstract string ClassVersion { get; }

        public virtual DateTime DateTime { get; set; }

        public JObject ConvertToJObject()
        {
            JObject jObject = JObject.FromObject(this, Serializer);
            DataClassKeyAttribute key = GetType().GetCustomAttribute<DataClassKeyAttribute>();
            if (key != null)
            {
                // AddFirst makes the key the leading property. For example, [DataClassKey("X")]
                // produces {"DataClassKey":"X",...}.
                jObject.AddFirst(new JProperty("DataClassKey", key.Key));
            }
            return jObject;
        }

        private class StatisticContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                StatisticAttribute statistic = member.GetCustomAttribute<StatisticAttribute>();
                if (statistic != null)
                {
                    // For example, [Mean("avgLatency")] on a Latency property serialises it as
                    // "avgLatency".
                    property.PropertyName = statistic.Name;
                }
                return property;
            }
        }
    }

    public abstract class MonitorDataClass : DataClass
    {
        public abstract string ClassID { get; }
    }
}
