/*
 * Looks up a JSON path in TaConfiguration.json, which sits in the executable's directory. The
 * whole file is read and parsed on every call, and the result is null when the file is absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public class TaConfigurationFile
    {
        public static TaConfigurationFile Instance { get; } = new TaConfigurationFile();

        private static string FilePath => Path.Combine(AppContext.BaseDirectory, "TaConfiguration.json");

        public JToken ReadObject(string path)
        {
            // SelectToken treats dots as nesting, so "Network.MinDisconnectionTime" finds the
            // MinDisconnectionTime property inside the Network object.
            return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)).SelectToken(path) : null;
        }
    }
}
