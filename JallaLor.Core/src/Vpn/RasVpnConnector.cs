/*
 * Creates, reuses and dials Windows RAS phone-book entries for PPTP, L2TP and IKEv2 through
 * DotRas, and reports VPN connect and disconnect events to listeners of the base connector.
 * ConnectAsync picks an entry name in the user phone book and stores it in a static field. It then
 * has the protocol-specific Configure method, which reads that field, rewrite or add the entry,
 * and finally dials it with the supplied login. When the caller flags a previous attempt as bad,
 * it moves on to another numbered entry name. DeleteRasEntries removes the entries this naming
 * scheme produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DotRas;
using DotRas.Design;

namespace JallaLor.Core.Vpn
{
    public class RasVpnConnector : VpnConnector
    {
        /// <summary>
        /// Pre-shared key written as the client credential of every L2TP entry this class
        /// configures.
        /// </summary>
        private const string RasPresharedKey = "YOUR_PRESHARED_KEY";

        /// <summary>
        /// Created with the connector and enabled in the constructor, so events begin to flow as
        /// soon as an instance exists.
        /// </summary>
        private readonly RasConnectionWatcher _connectionWatcher = new RasConnectionWatcher();

        public RasVpnConnector()
        {
            _connectionWatcher.Connected += RasConnectionStateHandler;
            _connectionWatcher.Disconnected += RasConnectionStateHandler;
            _connectionWatcher.EnableRaisingEvents = true;
        }

        private void RasConnectionStateHandler(object sender, RasConnectionEventArgs e)
        {
            // Only VPN devices raise a notification; PPPoE connections, which GetActiveConnections
            // does include, are not reported.
            if (e.Connection.Device.DeviceType == RasDeviceType.Vpn)
            {
                OnConnectionStateChanged(new RasVpnConnection(e.Connection));
            }
        }

        public override IList<VpnConnection> GetActiveConnections()
        {
            var activeConnections = RasConnection.GetActiveConnections();
            IList<VpnConnection> rasVpnConnections = new List<VpnConnection>();
            foreach (var rasConnection in activeConnections)
            {
                // PPPoE connections count as active alongside VPN ones; each one is wrapped fresh,
                // so the list is a snapshot taken at call time.
                if (rasConnection.Device.DeviceType == RasDeviceType.Vpn ||
                    rasConnection.Device.DeviceType == RasDeviceType.PPPoE)
                {
                    rasVpnConnections.Add(new RasVpnConnection(rasConnection));
                }
            }

            return rasVpnConnections;
        }

        /// <summary>
        /// Only the three protocols that have a Configure method here are supported; ConnectAsync
        /// rejects any other type before doing any work.
        /// </summary>
        public override bool IsSupported(VpnConnectionType connectionType)
        {
            switch (connectionType)
            {
                case VpnConnectionType.Pptp:
                case VpnConnectionType.L2Tp:
                case VpnConnectionType.IKEv2:
                    return true;
                default:
                    return false;
            }
        }

        public override string GetCurrentRasEntryName()
        {
            // Returns the name last chosen by ConnectAsync. It is empty until a connect has run,
            // and because the field is static it is shared by every connector instance.
            return _rasEntryName;
        }

        public override void DeleteRasEntries()
        {
            using (var phoneBook = new RasPhoneBook())
            {
                var path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
                phoneBook.Open(path);

                // Iterates from the end so that removing an entry does not shift the indexes still
                // to be visited.
                for (var i = phoneBook.Entries.Count - 1; i >= 0; i--)
                {
                    // This is a substring match, so the plain name, numbered names such as
                    // JALLALOR 2, and any other entry containing the text are all removed.
                    if (phoneBook.Entries[i].Name.Contains("JALLALOR"))
                    {
                        try
                        {
                            // A failed removal is swallowed and the loop carries on with the
                            // remaining entries.
                            phoneBook.Entries.RemoveAt(i);
                        }
                        catch
                        {
                            // Ignored
                        }
                    }
                }
            }
        }

        private void ConfigurePptpEntry(RasPhoneBook phoneBook, string host, RasEntry existingEntry)
        {
            // A fresh entry is built each time from the host. The device is the first PPTP-tagged
            // VPN device, or null when none is installed, and _rasEntryName must already hold the
            // target name.
            RasEntry newEntry = RasEntry.CreateVpnEntry(
                _rasEntryName,
                host,
                RasVpnStrategy.PptpOnly,
                RasDevice.GetDevices()
                        .Where(a => a.Name.Contains("(PPTP)") && a.DeviceType == RasDeviceType.Vpn)
                        .FirstOrDefault());
            newEntry.EncryptionType = RasEncryptionType.RequireMax;
            newEntry.Options.RequireMSEncryptedPassword = true;
            newEntry.Options.RequirePap = false;
            newEntry.Options.RequireMSChap = false;
            newEntry.Options.RequireMSChap2 = true;
            newEntry.Options.ReconnectIfDropped = false;

            // An existing entry is kept, overwritten from the fresh one and saved with Update, so
            // the fresh entry only serves as a template; otherwise the fresh entry itself is added
            // to the phone book.
            if (existingEntry != null)
            {
                CopyEntryProperties(newEntry, existingEntry);
                existingEntry.Update();
            }
            else
            {
                phoneBook.Entries.Add(newEntry);
            }
        }

        private void ConfigureL2TpEntry(RasPhoneBook phoneBook, string host, RasEntry existingEntry)
        {
            RasEntry newEntry = RasEntry.CreateVpnEntry(
                _rasEntryName,
                host,
                RasVpnStrategy.L2tpOnly,
                RasDevice.GetDevices()
                        .Where(a => a.Name.Contains("(L2TP)") && a.DeviceType == RasDeviceType.Vpn)
                        .FirstOrDefault());
            newEntry.EncryptionType = RasEncryptionType.RequireMax;
            newEntry.Options.RequireMSEncryptedPassword = true;
            newEntry.Options.RequirePap = false;
            newEntry.Options.RequireMSChap = false;
            newEntry.Options.RequireMSChap2 = true;
            newEntry.Options.UsePreSharedKey = true;
            newEntry.Options.ReconnectIfDropped = false;

            if (existingEntry != null)
            {
                CopyEntryProperties(newEntry, existingEntry);
                existingEntry.Update();
                // The pre-shared key is stored only after Update or Add, on whichever entry ends
                // up in the phone book.
                existingEntry.UpdateCredentials(RasPreSharedKey.Client, RasPresharedKey);
            }
            else
            {
                phoneBook.Entries.Add(newEntry);
                newEntry.UpdateCredentials(RasPreSharedKey.Client, RasPresharedKey);
            }
        }

        private void ConfigureIKEv2Entry(RasPhoneBook phoneBook, string host, RasEntry existingEntry)
        {
            RasEntry newEntry = RasEntry.CreateVpnEntry(
                _rasEntryName,
                host,
                RasVpnStrategy.IkeV2Only,
                RasDevice.GetDevices()
                        .Where(a => a.Name.Contains("(IKEv2)") && a.DeviceType == RasDeviceType.Vpn)
                        .FirstOrDefault());
            // IKEv2 sets only maximum encryption and no automatic reconnect; its authentication
            // options keep the defaults from CreateVpnEntry.
            newEntry.EncryptionType = RasEncryptionType.RequireMax;
            newEntry.Options.ReconnectIfDropped = false;

            if (existingEntry != null)
            {
                CopyEntryProperties(newEntry, existingEntry);
                existingEntry.Update();
            }
            else
            {
                phoneBook.Entries.Add(newEntry);
            }
        }

        /// <summary>
        /// Overwrites each listed setting of to with the value from from; the name is not among
        /// them, so to keeps its own. Collections are cleared and refilled only when to already has
        /// one, and options and sub-entries are cloned so the two entries share no mutable objects.
        /// </summary>
        private void CopyEntryProperties(RasEntry from, RasEntry to)
        {
            if (to.AlternatePhoneNumbers != null)
            {
                to.AlternatePhoneNumbers.Clear();

                if (from.AlternatePhoneNumbers != null && from.AlternatePhoneNumbers.Count > 0)
                {
                    foreach (var item in from.AlternatePhoneNumbers)
                    {
                        to.AlternatePhoneNumbers.Add(item);
                    }
                }
            }

            to.AreaCode = from.AreaCode;
            to.CustomDialDll = from.CustomDialDll;
            to.CustomDialDll = from.CustomDialDll;
            to.Channels = from.Channels;
            to.CountryCode = from.CountryCode;
            to.CountryId = from.CountryId;
            to.CustomAuthKey = from.CustomAuthKey;
            to.CustomDialDll = from.CustomDialDll;
            to.Device = from.Device;
            to.DialExtraPercent = from.DialExtraPercent;
            to.DialExtraSampleSeconds = from.DialExtraSampleSeconds;
            to.DialMode = from.DialMode;
            to.DnsAddress = from.DnsAddress;
            to.DnsAddressAlt = from.DnsAddressAlt;
            to.EncryptionType = from.EncryptionType;
            to.EntryType = from.EntryType;
            to.FrameSize = from.FrameSize;
            to.FramingProtocol = from.FramingProtocol;
            to.HangUpExtraPercent = from.HangUpExtraPercent;
            to.HangUpExtraSampleSeconds = from.HangUpExtraSampleSeconds;
            to.IdleDisconnectSeconds = from.IdleDisconnectSeconds;
            to.IPAddress = from.IPAddress;
            to.NetworkProtocols = from.NetworkProtocols;
            to.Options = (RasEntryOptions) from.Options.Clone();
            to.PhoneNumber = from.PhoneNumber;
            to.Script = from.Script;

            if (to.SubEntries != null)
            {
                to.SubEntries.Clear();

                if (from.SubEntries != null && from.SubEntries.Count > 0)
                {
                    foreach (var item in from.SubEntries)
                    {
                        to.SubEntries.Add((RasSubEntry) item.Clone());
                    }
                }
            }

            to.VpnStrategy = from.VpnStrategy;
            to.WinsAddress = from.WinsAddress;
            to.WinsAddressAlt = from.WinsAddressAlt;
            to.X25Address = from.X25Address;
            to.X25Facilities = from.X25Facilities;
            to.X25PadType = from.X25PadType;
            to.X25UserData = from.X25UserData;
            to.DnsSuffix = from.DnsSuffix;
            to.TcpWindowSize = from.TcpWindowSize;
            to.PrerequisitePhoneBook = from.PrerequisitePhoneBook;
            to.PrerequisiteEntryName = from.PrerequisiteEntryName;
            to.RedialCount = from.RedialCount;
            to.RedialPause = from.RedialPause;
            to.IPv6DnsAddress = from.IPv6DnsAddress;
            to.IPv6DnsAddressAlt = from.IPv6DnsAddressAlt;
            to.IPv4InterfaceMetric = from.IPv4InterfaceMetric;
            to.IPv6InterfaceMetric = from.IPv6InterfaceMetric;
            to.IPv6Address = from.IPv6Address;
            to.IPv6PrefixLength = from.IPv6PrefixLength;
            to.NetworkOutageTime = from.NetworkOutageTime;
        }

        public override Task<VpnConnection> ConnectAsync(VpnConnectionType connectionType, ConnectionParams connectionParams,
            bool badConnection = false, string badConnectionName = "")
        {
            // Both checks run before Task.Run, so their exceptions reach the caller directly
            // instead of through the returned task.
            if (!IsSupported(connectionType))
            {
                throw new NotSupportedException("Vpn type is not supported");
            }

            if (!(connectionParams is PptpL2TpConnectionParams rasParams))
            {
                throw new ArgumentException("Must be of valid subclass", nameof(connectionParams));
            }

            return Task.Run<VpnConnection>(() =>
            {
                // All phone-book work and dialing run on a pool thread; the task yields null
                // whenever dialing fails or the new connection cannot be found afterwards.
                var path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
                RasHandle handle = null;

                using (RasPhoneBook phoneBook = new RasPhoneBook())
                {
                    phoneBook.Open(path);

                    var existingEntry = (RasEntry) null;

                    // On the normal path it reuses JALLALOR if present, else the lowest JALLALOR n
                    // for n from 1 to the entry count, else it creates JALLALOR. For example, a
                    // book holding only JALLALOR 2 and JALLALOR 3 reuses JALLALOR 2.
                    if (!badConnection)
                    {
                        if (phoneBook.Entries.Contains("JALLALOR"))
                        {
                            _rasEntryName = "JALLALOR";
                            existingEntry = phoneBook.Entries[_rasEntryName];
                        }
                        else
                        {
                            for (var i = 0; i < phoneBook.Entries.Count; i++)
                            {
                                if (phoneBook.Entries.Contains("JALLALOR " + (i + 1)))
                                {
                                    _rasEntryName = "JALLALOR " + (i + 1);
                                    existingEntry = phoneBook.Entries[_rasEntryName];
                                    break;
                                }
                            }

                            if (existingEntry == null)
                            {
                                _rasEntryName = "JALLALOR";
                            }
                        }
                    }
                    else
                    {
                        // A bad plain JALLALOR entry gives way to the lowest existing numbered
                        // entry, or to a new JALLALOR 1.
                        if (badConnectionName == "JALLALOR")
                        {
                            for (var i = 0; i < phoneBook.Entries.Count; i++)
                            {
                                if (phoneBook.Entries.Contains("JALLALOR " + (i + 1)))
                                {
                                    _rasEntryName = "JALLALOR " + (i + 1);
                                    existingEntry = phoneBook.Entries[_rasEntryName];
                                    break;
                                }
                            }

                            if (existingEntry == null)
                            {
                                _rasEntryName = "JALLALOR 1";
                            }
                        }
                        else
                        {
                            var currentEntryNumber = 0;
                            try
                            {
                                // Reads the number after the nine-character prefix, JALLALOR plus
                                // a space, so JALLALOR 2 gives 2. For the plain name or an empty
                                // one, Substring throws and the number stays 0.
                                currentEntryNumber = int.Parse(_rasEntryName.Substring(9));
                            }
                            catch
                            {
                                // Ignored
                            }

                            // Searches for the next existing numbered entry above the current one
                            // and skips the bad name. For example, with current JALLALOR 2 bad and
                            // JALLALOR 3 present, j = 2 checks JALLALOR 3 and selects it; if none
                            // is found, the name becomes JALLALOR 3 and a new entry is created.
                            for (var j = 0; j < phoneBook.Entries.Count; j++)
                            {
                                if (j >= currentEntryNumber)
                                {
                                    if (phoneBook.Entries.Contains("JALLALOR " + (j + 1)) &&
                                        badConnectionName != "JALLALOR " + (j + 1))
                                    {
                                        _rasEntryName = "JALLALOR " + (j + 1);
                                        existingEntry = phoneBook.Entries[_rasEntryName];
                                        break;
                                    }
                                }
                            }

                            if (existingEntry == null)
                            {
                                _rasEntryName = "JALLALOR " + (currentEntryNumber + 1);
                            }
                        }
                    }

                    // No default case is needed because IsSupported has already limited the type
                    // to these three.
                    switch (connectionType)
                    {
                        case VpnConnectionType.Pptp:
                            ConfigurePptpEntry(phoneBook, rasParams.Host, existingEntry);
                            break;
                        case VpnConnectionType.L2Tp:
                            ConfigureL2TpEntry(phoneBook, rasParams.Host, existingEntry);
                            break;
                        case VpnConnectionType.IKEv2:
                            ConfigureIKEv2Entry(phoneBook, rasParams.Host, existingEntry);
                            break;
                    }
                }

                using (RasDialer dialer = new RasDialer())
                {
                    // Dials the same phone-book path and entry name just configured; the login and
                    // password go only into the dial credentials, not into the entry.
                    dialer.EntryName = _rasEntryName;
                    dialer.PhoneBookPath = path;
                    dialer.Credentials = new NetworkCredential(rasParams.Login, rasParams.Password);

                    try
                    {
                        // Any dial failure is swallowed, and the null handle then makes the task
                        // return null.
                        handle = dialer.Dial();
                    }
                    catch
                    {
                        // Ignored
                    }

                    if (handle == null)
                    {
                        return null;
                    }

                    // Matches the new handle against the currently active connections; if that
                    // connection is no longer active, the result is null.
                    var rasConnection = RasConnection.GetActiveConnections().Where(a => a.Handle == handle)
                        .FirstOrDefault();
                    return rasConnection == null ? null : new RasVpnConnection(rasConnection);
                }
            });
        }

        /// <summary>
        /// Static, so the chosen name is shared across instances and kept between ConnectAsync
        /// calls; the bad-connection path reads it to find the current number.
        /// </summary>
        private static string _rasEntryName = "";
    }
}
