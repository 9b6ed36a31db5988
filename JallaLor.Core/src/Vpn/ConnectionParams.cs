/*
 * Abstract base for protocol-specific settings passed to VpnConnector.ConnectAsync.
 */
namespace JallaLor.Core.Vpn
{
    public abstract class ConnectionParams
    {
        
    }
}
