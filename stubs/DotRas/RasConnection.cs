/*
 * Stand-in for the Windows RAS library (DotRas): one VPN device for each of PPTP, L2TP and IKEv2,
 * a dialer that connects a stored phone book entry, the active connections, and a watcher that
 * raises Connected and Disconnected as connections are dialled and hung up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace DotRas
{
    public enum RasDeviceType
    {
        Vpn,
        PPPoE
    }

    public sealed class RasDevice
    {
        private static readonly ReadOnlyCollection<RasDevice> Devices = Array.AsReadOnly(new[]
        {
            new RasDevice("WAN Miniport (PPTP)"), new RasDevice("WAN Miniport (L2TP)"), new RasDevice("WAN Miniport (IKEv2)")
        });

        private RasDevice(string name)
        {
            Name = name;
            DeviceType = RasDeviceType.Vpn;
        }

        public string Name { get; }
        public RasDeviceType DeviceType { get; }

        /// <summary>
        /// This stub always gives the same three VPN miniports, where DotRas lists the devices
        /// actually installed on the machine.
        /// </summary>
        public static ReadOnlyCollection<RasDevice> GetDevices() => Devices;
    }

    public sealed class RasHandle
    {
    }

    public enum RasConnectionState
    {
        Connected,
        Disconnected
    }

    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
        public string PhoneNumber { get; internal set; }
    }

    public class InvalidHandleException : Exception
    {
        public InvalidHandleException(string message) : base(message)
        {
        }
    }

    public sealed class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();
        private readonly string _phoneNumber;

        private RasConnection(RasEntry entry)
        {
            EntryName = entry.Name;
            Device = entry.Device;
            _phoneNumber = entry.PhoneNumber;
        }

        public string EntryName { get; }
        public RasDevice Device { get; }
        public RasHandle Handle { get; } = new RasHandle();

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (Active)
            {
                return Active.ToList().AsReadOnly();
            }
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            lock (Active)
            {
                if (!Active.Contains(this))
                {
                    throw new InvalidHandleException("The connection handle is invalid.");
                }
            }

            // Any connection still in the list reports Connected in this stub, while DotRas asks
            // Windows for the connection's current state.
            return new RasConnectionStatus { ConnectionState = RasConnectionState.Connected, PhoneNumber = _phoneNumber };
        }

        public void HangUp()
        {
            bool removed;
            lock (Active)
            {
                removed = Active.Remove(this);
            }

            if (removed)
            {
                RasConnectionWatcher.Raise(this, false);
            }
        }

        internal static RasHandle Connect(RasEntry entry)
        {
            var connection = new RasConnection(entry);
            lock (Active)
            {
                Active.Add(connection);
            }

            RasConnectionWatcher.Raise(connection, true);
            return connection.Handle;
        }
    }

    public sealed class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Credentials is never read in this stub, so any user name and password dial, while DotRas
        /// hands them to Windows for the connection.
        /// </summary>
        public RasHandle Dial()
        {
            RasEntry entry;
            lock (RasPhoneBook.Sync)
            {
                entry = RasPhoneBook.Stored(PhoneBookPath).FirstOrDefault(e => e.Name == EntryName);
            }

            if (entry == null)
            {
                throw new InvalidOperationException("The phone book entry " + EntryName + " does not exist.");
            }

            if (entry.Options.UsePreSharedKey && entry.PreSharedKey == null)
            {
                throw new InvalidOperationException("The phone book entry " + EntryName + " has no pre-shared key.");
            }

            return RasConnection.Connect(entry);
        }

        public void Dispose()
        {
        }
    }

    public sealed class RasConnectionEventArgs : EventArgs
    {
        internal RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; }
    }

    public sealed class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> Watchers = new List<RasConnectionWatcher>();

        public RasConnectionWatcher()
        {
            lock (Watchers)
            {
                Watchers.Add(this);
            }
        }

        public bool EnableRaisingEvents { get; set; }

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        internal static void Raise(RasConnection connection, bool connected)
        {
            List<RasConnectionWatcher> watchers;
            lock (Watchers)
            {
                watchers = Watchers.Where(w => w.EnableRaisingEvents).ToList();
            }

            foreach (var watcher in watchers)
            {
                (connected ? watcher.Connected : watcher.Disconnected)?.Invoke(watcher, new RasConnectionEventArgs(connection));
            }
        }
    }
}
