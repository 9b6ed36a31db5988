/*
 * Base for platform VPN connectors that list, connect and clean up entries, and deliver state
 * changes to registered listeners on each listener's own SynchronizationContext. Derived classes
 * raise changes through OnConnectionStateChanged, and the listener table is locked for add, remove
 * and dispatch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JallaLor.Core.Vpn
{
    public abstract class VpnConnector
    {
        public delegate void ConnectionStateChanged(VpnConnection connection);

        /// <summary>
        /// Pairs each listener with the context its callbacks are posted to.
        /// </summary>
        private readonly Dictionary<ConnectionStateChanged, SynchronizationContext> _listeners =
            new Dictionary<ConnectionStateChanged, SynchronizationContext>();

        public abstract IList<VpnConnection> GetActiveConnections();

        public abstract bool IsSupported(VpnConnectionType connectionType);
        
        public abstract Task<VpnConnection> ConnectAsync(VpnConnectionType connectionType, ConnectionParams connectionParams,
            bool badConnection = false, string badConnectionName = "");

        public abstract void DeleteRasEntries();

        public abstract string GetCurrentRasEntryName();

        public void AddConnectionListener(ConnectionStateChanged listener, SynchronizationContext context)
        {
            lock (_listeners)
            {
                // Dictionary.Add throws ArgumentException if the same delegate is already
                // registered.
                _listeners.Add(listener, context);
            }
        }

        public void RemoveConnectionListener(ConnectionStateChanged listener)
        {
            lock (_listeners)
            {
                _listeners.Remove(listener);
            }
        }

        protected void OnConnectionStateChanged(VpnConnection connection)
        {
            lock (_listeners)
            {
                foreach (var pair in _listeners)
                {
                    var listener = pair.Key;
                    // Post queues the call on the listener's context and returns, so listeners run
                    // asynchronously and outside the lock.
                    pair.Value.Post(state => { listener(state as VpnConnection); }, connection);
                }
            }
        }
    }
}
