/*
 * Turns changes in the set of connected adapters into paired Disconnected and Connected outage
 * events for registered subscribers. Start copies the adapter publisher's current set and then
 * attaches to it. Each notification compares the new set with the previous one: it opens a
 * transaction with a fresh GUID for each adapter that disappeared and closes it with a Connected
 * event when that adapter comes back. The subscriber list, the open transactions and the last
 * adapter set are all guarded by one lock, and each subscriber receives only models that are
 * instances of its MonitorModel type.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor.Publisher
{
    public class NetworkOutageEventPublisher : ISubscriber<NetworkAdapterDataPublisher>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkOutageEventPublisher));
        private readonly object _mutex = new object();
        private readonly List<Subscriber> _subscribers = new List<Subscriber>();
        /// <summary>
        /// Keyed by adapter Id. An entry lives from the Disconnected event until the adapter is
        /// seen again, so the Connected event carries the same transaction GUID.
        /// </summary>
        private readonly Dictionary<string, NetworkOutageTransaction> _openTransactions = new Dictionary<string, NetworkOutageTransaction>();
        /// <summary>
        /// The adapter set from the previous notification, or from Start; each new set is compared
        /// against it.
        /// </summary>
        private IDictionary<string, ConnectedNetworkAdapter> _connectedAdapters = new Dictionary<string, ConnectedNetworkAdapter>();

        public static NetworkOutageEventPublisher Instance { get; } = new NetworkOutageEventPublisher();

        public void Subscribe(Subscriber subscriber)
        {
            lock (_mutex)
            {
                _subscribers.Add(subscriber);
            }
            subscriber.AfterSubscribe();
        }

        public void Start()
        {
            lock (_mutex)
            {
                // The copy is taken before attaching, so the first notification is compared with
                // the state at start. An adapter already down before Start never produces a
                // Disconnected event.
                _connectedAdapters = NetworkAdapterDataPublisher.Instance.ConnectedAdapters;
            }
            NetworkAdapterDataPublisher.Instance.Attach(this);
        }

        public void Stop()
        {
            NetworkAdapterDataPublisher.Instance.Detach(this);
            lock (_mutex)
            {
                // Each subscriber's DeleteSnapshotOnTaskCancel is called only after this publisher
                // has detached from the adapter publisher.
                _subscribers.ForEach(x => x.DeleteSnapshotOnTaskCancel());
            }
        }

        public void Notified(IPublisher<NetworkAdapterDataPublisher> publisher)
        {
            lock (_mutex)
            {
                try
                {
                    IDictionary<string, ConnectedNetworkAdapter> connectedAdapters = ((NetworkAdapterDataPublisher)publisher).ConnectedAdapters;
                    // Adapters that were in the previous set but are missing from the new one
                    // count as lost. For example, previous {A,B} and new {B} gives a Disconnected
                    // event for A.
                    foreach (KeyValuePair<string, ConnectedNetworkAdapter> lost in _connectedAdapters.Where(x => !connectedAdapters.ContainsKey(x.Key)))
                    {
                        // The code is the lost interface's current OperationalStatus if the OS
                        // still lists it, otherwise NotPresent, cast to uint.
                        NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Id == lost.Key);
                        NetworkOutageTransaction transaction = new NetworkOutageTransaction { TransactionID = Guid.NewGuid() };
                        _openTransactions[lost.Key] = transaction;
                        Publish(new NetworkOutageEventModel { OutageEventType = NetworkOutageEventTypeEnum.Disconnected, OutageTransaction = transaction, NetworkConnection = lost.Value, ConnectivityCode = (uint)(networkInterface?.OperationalStatus ?? OperationalStatus.NotPresent) });
                    }
                    // Any adapter in the new set that still has an open transaction has
                    // reconnected. Continuing the example, when a later set is {A,B}, A gets a
                    // Connected event with its original GUID and its entry is removed.
                    foreach (KeyValuePair<string, ConnectedNetworkAdapter> back in connectedAdapters.Where(x => _openTransactions.ContainsKey(x.Key)))
                    {
                        Publish(new NetworkOutageEventModel { OutageEventType = NetworkOutageEventTypeEnum.Connected, OutageTransaction = _openTransactions[back.Key], NetworkConnection = back.Value });
                        _openTransactions.Remove(back.Key);
                    }
                    // The set is replaced only after both loops finish. If an exception occurs,
                    // the old set stays and the next notification compares against it again.
                    _connectedAdapters = connectedAdapters;
                }
                catch (System.Exception e)
                {
                    LOG.Error("Unable to publish network outage events", e);
                }
            }
        }

        private void Publish(NetworkOutageEventModel model)
        {
            LOG.Info($"Network outage event '{model.OutageEventType}' for adapter '{model.NetworkConnection.AdapterId}', transaction '{model.OutageTransaction.TransactionID}'");
            // Runs inside Notified's lock. A subscriber whose MonitorModel is
            // NetworkOutageEventModel or one of its base types receives the event.
            foreach (Subscriber subscriber in _subscribers.Where(x => x.MonitorModel.IsInstanceOfType(model)))
            {
                subscriber.ProcessMessage(model);
            }
        }
    }
}
