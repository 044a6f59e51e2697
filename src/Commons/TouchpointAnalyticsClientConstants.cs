/*
 * Paths under the data folder, which is the configured DataFolder, or "data" by default, combined
 * with the executable's directory. Every access reads the configuration again. An absolute
 * DataFolder replaces the base directory, because Path.Combine drops earlier parts when a later
 * part is rooted.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public static class TouchpointAnalyticsClientConstants
    {
        public static string DataFolder => Path.Combine(AppContext.BaseDirectory, TaConfigurationFile.Instance.ReadObject("DataFolder")?.ToString() ?? "data");

        public static string NetworkOutageSnapshotData => Path.Combine(DataFolder, "NetworkOutage", "Snapshot");

        public static string NetworkOutageFinalPayloadData => Path.Combine(DataFolder, "NetworkOutage", "FinalPayload");
    }
}
