// Stand-in helper: reads the stand-ins' rows from the folder named by TA_STUB_DATA (a missing file means no rows).
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Stubs
{
    internal static class StubData
    {
        public static JArray ReadArray(string relativePath)
        {
            string folder = Environment.GetEnvironmentVariable("TA_STUB_DATA");
            string path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, relativePath);
            return path != null && File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }
    }
}
