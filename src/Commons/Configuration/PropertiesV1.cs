/*
 * Reads two time settings from the JSON configuration file and falls back to a default when the
 * key or the whole file is missing. Each GetPropertiesV1 call reads and parses the file again,
 * once per setting, so an edited value is used on the next call.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public class PropertiesV1
    {
        public TimeSpan MinDisconnectionTime { get; private set; }

        public TimeSpan CollectionInterval { get; private set; }

        public static PropertiesV1 GetPropertiesV1()
        {
            return new PropertiesV1
            {
                MinDisconnectionTime = ReadTimeSpan("Network.MinDisconnectionTime", TimeSpan.Zero),
                CollectionInterval = ReadTimeSpan("CollectionInterval", TimeSpan.FromMinutes(1))
            };
        }

        private static TimeSpan ReadTimeSpan(string path, TimeSpan defaultValue)
        {
            string value = TaConfigurationFile.Instance.ReadObject(path)?.ToString();
            // TimeSpan.Parse throws on a malformed value. For example, "00:05:00" gives five
            // minutes and "abc" throws.
            return value == null ? defaultValue : TimeSpan.Parse(value);
        }
    }
}
