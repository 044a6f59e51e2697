/*
 * Runs the client as a console process. It registers the outage monitor, starts the adapter
 * publisher and then the outage publisher, and each cycle asks every provider and the process
 * monitor for records, printing them as JSON lines to standard output, until SIGINT or SIGTERM
 * arrives. Shutdown stops the publishers in reverse order and closes the process monitor.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Providers.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient
{
    public class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(Program));

        public static int Main(string[] args)
        {
            List<Provider> providers = new List<Provider> { new NetworkProvider(), new NetworkOutageProvider() };
            NetworkProcessMonitor processMonitor = new NetworkProcessMonitor();
            IDataClassCollector collector = new ConsoleDataClassCollector();
            using ManualResetEventSlim stop = new ManualResetEventSlim(false);
            using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
            using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });

            processMonitor.Setup();
            // Subscribing before the publishers start means the monitor receives the very first
            // outage events.
            NetworkOutageEventPublisher.Instance.Subscribe(new NetworkOutageMonitor());
            // Must start before the outage publisher, whose Start copies ConnectedAdapters. The
            // other order would copy an empty set.
            NetworkAdapterDataPublisher.Instance.Start();
            NetworkOutageEventPublisher.Instance.Start();
            LOG.Info("Touchpoint Analytics Client started, data folder " + TouchpointAnalyticsClientConstants.DataFolder);
            // The first cycle runs at once. The signal handlers set Cancel so the runtime does not
            // terminate the process, and instead set stop. Wait then returns true and ends the
            // loop; otherwise it waits CollectionInterval, read again each cycle with a default of
            // one minute.
            do
            {
                foreach (Provider provider in providers)
                {
                    try
                    {
                        // A fresh state file object is created each cycle at
                        // <DataFolder>/<Name>.state.
                        provider.CollectNewDataClasses(new ProviderStateFile(Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, provider.Name + ".state")), collector);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Error while collecting " + provider.Name, e);
                        _eventLog.LogWindowsEventError("Error while collecting " + provider.Name + ": " + e.Message, provider.DefaultErrorCode);
                    }
                }
                processMonitor.Run().ForEach(collector.Collect);
            }
            while (!stop.Wait(PropertiesV1.GetPropertiesV1().CollectionInterval));

            // Shuts down in reverse order of starting: the outage publisher detaches before the
            // adapter publisher unhooks its OS events.
            NetworkOutageEventPublisher.Instance.Stop();
            NetworkAdapterDataPublisher.Instance.Stop();
            processMonitor.Close();
            LOG.Info("Touchpoint Analytics Client stopped");
            return 0;
        }

        private class ConsoleDataClassCollector : IDataClassCollector
        {
            public void Collect(DataClass dataClass)
            {
                // One compact JSON object per line. Flush pushes each line out immediately, even
                // when standard output is a pipe.
                Console.Out.WriteLine(dataClass.ConvertToJObject().ToString(Formatting.None));
                Console.Out.Flush();
            }
        }
    }
}
