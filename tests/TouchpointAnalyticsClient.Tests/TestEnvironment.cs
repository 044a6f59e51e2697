/*
 * Sets up process-wide state the other tests rely on: the TA_STUB_DATA environment variable that
 * StubData reads and the TaConfiguration.json file beside the test assembly. Because both are
 * global, the assembly attribute turns off parallel test runs; two tests preparing at the same
 * time would overwrite each other's settings. Tests call Prepare before building the code under
 * test and pass the folder it returns to WriteStubData.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Gives each test its own data folder and stand-in data folder, and writes the client's
    /// configuration file beside the test assembly.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// Each call makes a new GUID-named temp folder, so files from earlier tests never show up;
        /// the data folder is its data subfolder, and network becomes the Network section, empty
        /// when null.
        /// </summary>
        public static string Prepare(JObject network = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "ta-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("TA_STUB_DATA", root);
            JObject configuration = new JObject { ["DataFolder"] = Path.Combine(root, "data"), ["Network"] = network ?? new JObject() };
            // Overwrites the configuration left by the previous test.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "TaConfiguration.json"), configuration.ToString());
            return root;
        }

        public static void WriteStubData(string root, string relativePath, JArray rows)
        {
            string path = Path.Combine(root, relativePath);
            // Creates parent folders such as wmi for nested paths.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, rows.ToString());
        }
    }

    /// <summary>
    /// Keeps every collected DataClass in the order received, for the tests to inspect.
    /// </summary>
    public class ListCollector : IDataClassCollector
    {
        public List<DataClass> Collected { get; } = new List<DataClass>();

        public void Collect(DataClass dataClass)
        {
            Collected.Add(dataClass);
        }
    }
}
