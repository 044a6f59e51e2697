/*
 * Keeps the set of adapters that are up and notifies attached subscribers whenever the OS reports
 * an address or availability change. Start hooks the NetworkChange events and refreshes
 * immediately. Each refresh rebuilds the set from scratch, adds the connected Wi-Fi profile name
 * where a WLAN interface matches, swaps the new dictionary in and then notifies every subscriber
 * while still holding the lock. Subscribers read ConnectedAdapters from the publisher instance
 * passed to them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using NativeWifi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Network
{
    public class NetworkAdapterDataPublisher : IPublisher<NetworkAdapterDataPublisher>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkAdapterDataPublisher));
        private readonly object _mutex = new object();
        private readonly List<ISubscriber<NetworkAdapterDataPublisher>> _subscribers = new List<ISubscriber<NetworkAdapterDataPublisher>>();

        public static NetworkAdapterDataPublisher Instance { get; } = new NetworkAdapterDataPublisher();

        /// <summary>
        /// Replaced with a new dictionary on each refresh. This class never changes a dictionary
        /// after assigning it, so a reader holding the old reference keeps a consistent snapshot.
        /// </summary>
        public ConcurrentDictionary<string, ConnectedNetworkAdapter> ConnectedAdapters { get; private set; } = new ConcurrentDictionary<string, ConnectedNetworkAdapter>();

        public void Attach(ISubscriber<NetworkAdapterDataPublisher> subscriber)
        {
            lock (_mutex)
            {
                _subscribers.Add(subscriber);
            }
        }

        public void Detach(ISubscriber<NetworkAdapterDataPublisher> subscriber)
        {
            lock (_mutex)
            {
                _subscribers.Remove(subscriber);
            }
        }

        public void Start()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            // Fills the set before any change event arrives. Without this call, ConnectedAdapters
            // would stay empty until the first network change.
            Refresh();
        }

        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }

        private void Refresh()
        {
            // Serialises refreshes triggered by change events and by Start, and also guards
            // _subscribers against Attach and Detach.
            lock (_mutex)
            {
                try
                {
                    // Any exception in this block, including from the WLAN client, leaves
                    // ConnectedAdapters as the previous set.
                    WlanClient.WlanInterface[] wlanInterfaces = new WlanClient().Interfaces;
                    ConcurrentDictionary<string, ConnectedNetworkAdapter> connectedAdapters = new ConcurrentDictionary<string, ConnectedNetworkAdapter>();
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Only interfaces that are up and are not loopback count as connected.
                        if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        {
                            continue;
                        }
                        // A WLAN interface supplies the profile name only if its description
                        // matches and its state is Connected.
                        WlanClient.WlanInterface wlanInterface = wlanInterfaces.FirstOrDefault(x => x.InterfaceDescription == networkInterface.Description && x.InterfaceState == Wlan.WlanInterfaceState.Connected);
                        string profileName = wlanInterface?.CurrentConnection.profileName;
                        // For example, a wired interface with no WLAN match gets its own interface
                        // name as ProfileName.
                        connectedAdapters[networkInterface.Id] = new ConnectedNetworkAdapter { AdapterId = networkInterface.Id, ProfileName = string.IsNullOrEmpty(profileName) ? networkInterface.Name : profileName };
                    }
                    ConnectedAdapters = connectedAdapters;
                    LOG.Info($"'{connectedAdapters.Count}' connected network adapters: {string.Join(", ", connectedAdapters.Keys)}");
                }
                catch (System.Exception e)
                {
                    LOG.Error("Unable to read the connected network adapters", e);
                }
                // Subscribers are notified even when the refresh failed, in which case they see
                // the unchanged set. Iterating a ToList copy means an Attach or Detach during
                // Notified on this thread does not break the loop.
                foreach (ISubscriber<NetworkAdapterDataPublisher> subscriber in _subscribers.ToList())
                {
                    subscriber.Notified(this);
                }
            }
        }

        private void OnNetworkChanged(object sender, EventArgs e)
        {
            Refresh();
        }
    }
}
