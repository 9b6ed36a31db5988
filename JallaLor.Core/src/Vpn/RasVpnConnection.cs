/*
 * Wraps one DotRas connection as a VpnConnection and reads its state, name, host and protocol live
 * from the RAS connection on each access instead of caching them. A status read that fails with an
 * invalid handle means the connection is gone, so it is reported as not connected or as a null
 * host. Equality and hashing use the connection handle.
 */
using System;
using System.Threading.Tasks;
using DotRas;

namespace JallaLor.Core.Vpn
{
    public class RasVpnConnection : VpnConnection
    {
        private readonly RasConnection _rasConnection;

        internal RasVpnConnection(RasConnection rasConnection)
        {
            _rasConnection = rasConnection;
        }

        public override Task DisconnectAsync()
        {
            // Hangs up whenever the status is anything but disconnected, which also covers
            // connections still dialing; otherwise it returns an already completed task.
            if (IsConnected || IsNotDisconnected)
            {
                return Task.Run(() => _rasConnection.HangUp());
            }

            return Task.FromResult(0);
        }

        public override bool IsNotDisconnected
        {
            get
            {
                try
                {
                    var status = _rasConnection.GetConnectionStatus();
                    // True for every state except Disconnected, including intermediate dialing and
                    // authentication states.
                    if (status.ConnectionState != RasConnectionState.Disconnected)
                    {
                        return true;
                    }

                    return false;
                }
                catch (InvalidHandleException)
                {
                    // An invalid handle means the connection no longer exists, so it counts as
                    // disconnected.
                    return false;
                }
            }
        }

        public override bool IsConnected
        {
            get
            {
                try
                {
                    return _rasConnection.GetConnectionStatus().ConnectionState == RasConnectionState.Connected;
                }
                catch (InvalidHandleException)
                {
                    return false;
                }
                catch (Exception)
                {
                    // Unlike IsNotDisconnected, any other failure while reading the status also
                    // yields false here.
                    return false;
                }
            }
        }

        public override string Name => _rasConnection.EntryName;

        public override VpnConnectionType Type
        {
            get
            {
                // The protocol is inferred from a tag in the device name, checked in the order
                // PPTP, L2TP, IKEv2; a name with none of these tags gives Other.
                if (_rasConnection.Device.Name.Contains("(PPTP)"))
                {
                    return VpnConnectionType.Pptp;
                }

                if (_rasConnection.Device.Name.Contains("(L2TP)"))
                {
                    return VpnConnectionType.L2Tp;
                }

                if (_rasConnection.Device.Name.Contains("(IKEv2)"))
                {
                    return VpnConnectionType.IKEv2;
                }

                return VpnConnectionType.Other;
            }
        }

        public override string Host
        {
            get
            {
                try
                {
                    // For VPN entries the phone number is the server host the entry was dialed
                    // with.
                    return _rasConnection.GetConnectionStatus().PhoneNumber;
                }
                catch (InvalidHandleException)
                {
                    return null;
                }
            }
        }

        public override bool Equals(object obj)
        {
            // Compares the wrapped RAS handles rather than the wrapper instances, so two wrappers
            // created separately for one connection can match.
            return obj is RasVpnConnection conn && _rasConnection.Handle.Equals(conn._rasConnection.Handle);
        }

        // ReSharper disable once NonReadonlyMemberInGetHashCode
        public override int GetHashCode()
        {
            // Hashes the same handle that Equals compares, which keeps the two consistent for
            // dictionary or set keys.
            return _rasConnection.Handle.GetHashCode();
        }
    }
}
