/*
 * Abstract view of one VPN connection: its name, protocol and server, live state checks and an
 * asynchronous disconnect.
 */
using System.Threading.Tasks;

namespace JallaLor.Core.Vpn
{
    public abstract class VpnConnection
    {
        public abstract string Name { get; }

        public abstract VpnConnectionType Type { get; }

        public abstract string Host { get; }
        
        public abstract bool IsNotDisconnected { get; }

        public abstract bool IsConnected { get; }
        
        public abstract Task DisconnectAsync();
    }
}
