/*
 * Tracks which network interface carries traffic to a fixed public probe address, and uses that to
 * decide whether the VPN is up and to record the physical internet interface's gateway, address
 * and mask. The process runs as follows. ConnectionManager starts a one-shot ten-second timer.
 * OnTick checks the last best interface and re-arms the timer while that interface is up. When it
 * is not, ConnectionInterrupted hands off to ManagePpp or ManageOpenVpn. Those methods reconnect,
 * or fall back to the main menu state, and restart ConnectionManager after a successful reconnect.
 * All state is static and shared between the timer thread, the async reconnect loops and callers
 * of CheckConnection, which rewrites most of the fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using JallaLor.Core.Vpn;
using JallaLor.UserControls;
using System.Net;
using System.Runtime.CompilerServices;            
using System.Timers; 

namespace JallaLor.Logic
{
    public static class VpnState
    {
        /// <summary>
        /// Filled only by CheckConnection(true), from the first gateway of the best interface; null
        /// when that interface has no gateway.
        /// </summary>
        public static string InternetGateway = "";
        public static string InternetInterfaceAddress = "";
        /// <summary>
        /// Raw bytes behind InternetInterfaceAddress and InternetInterfaceMask; SetNetworkPrefix
        /// needs both to be set by CheckConnection(true) first, otherwise it throws on a null
        /// array.
        /// </summary>
        private static byte[] _internetInterfaceAddressByte;
        public static string InternetInterfaceMask = "";
        private static byte[] _internetInterfaceMaskByte;
        /// <summary>
        /// Set only when the best interface's description contains neither "TAP" nor "JALLALOR", so
        /// it keeps pointing at the physical adapter while the VPN adapter holds the route.
        /// </summary>
        public static UInt32 InternetInterfaceIndex = 0;
        public static string NetworkPrefix;

        /// <summary>
        /// Only used as the destination handed to GetBestInterface; no traffic is sent to it.
        /// </summary>
        private static readonly IPAddress InternetProbeAddress = new IPAddress(Ip.IpToHex("8.8.8.8"));

        /// <summary>
        /// Result of the latest check; CheckConnection(true) leaves it untouched, so that call
        /// returns whatever an earlier check stored.
        /// </summary>
        private static bool _connectionStatus = false;

        private static class NativeMethods
        {
            [DllImport("iphlpapi.dll", SetLastError = true)]
            public static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);
        }

        /// <summary>
        /// True only when CheckConnection threw; a failing GetBestInterface result alone leaves it
        /// false. The reconnect loops poll on this flag while waiting for internet to return.
        /// </summary>
        private static bool _isNoInternet = false;

        public static bool IsDhcpEnabled = false;

        /// <summary>
        /// True only while ManagePpp is awaiting Ppp.VpnConnect during an automatic reconnect.
        /// </summary>
        public static bool ManagingConnection = false;

        private static NetworkInterface _interfaceInfo;
        public static NetworkInterface CurrentVpnInterface;
        public static UInt32 CurrentVpnInterfaceIndex;
        /// <summary>
        /// Index of the interface that last held the best route; OnTick reads its operational
        /// status on every tick.
        /// </summary>
        private static UInt32 _currentInterfaceIndex = 0;

        /// <summary>
        /// Recreated by every ConnectionManager call and disposed by OnTick once a loss is handled.
        /// </summary>
        private static System.Timers.Timer _timer;

        public static IList<VpnConnection> Connections;

        /// <summary>
        /// Replaces Connections with the list from Program.Vpn on each call.
        /// </summary>
        public static void InitActiveVpnConnections()
        {
            Program.Log("Start enumerate active vpn connections");
            Connections = Program.Vpn.GetActiveConnections();
            Program.Log("Finish enumerate active vpn connections");
        }

        /// <summary>
        /// Looks up the interface from the last CheckConnection and reports it as up only if it is
        /// still present and its status is Up; a removed adapter yields false.
        /// </summary>
        private static bool CheckConnectionOperationalStatus()
        {
            _interfaceInfo = GetNetworkInterfaceByIndex(_currentInterfaceIndex);
            if (_interfaceInfo != null)
            {
                _connectionStatus = _interfaceInfo.OperationalStatus == OperationalStatus.Up;
            }
            else
            {
                _connectionStatus = false;
            }
            return _connectionStatus;
        }

        /// <summary>
        /// Asks Windows which interface routes to the probe address. Without the flag, it reports
        /// whether that is the VPN adapter. With the flag, it records gateway, address and mask
        /// instead. Any exception, including a null interface lookup, makes it report no internet.
        /// </summary>
        public static bool CheckConnection(bool getInternetGateway = false)
        {
            try
            {
                uint bestIndex;
                // GetAddressBytes returns network byte order and BitConverter reads them as-is,
                // giving the in-memory dword layout GetBestInterface expects for its IPv4
                // argument.
                var bestInterfaceError = NativeMethods.GetBestInterface(BitConverter.ToUInt32(InternetProbeAddress.GetAddressBytes(), 0),
                    out bestIndex);  

                // A nonzero result means no route; _connectionStatus becomes false, but
                // _isNoInternet is still cleared below because nothing threw.
                if (bestInterfaceError == 0)
                {
                    // GetNetworkInterfaceByIndex returns null for an unknown index; the next line
                    // then throws and the outer catch marks no internet.
                    _interfaceInfo = GetNetworkInterfaceByIndex(bestIndex);
                    _currentInterfaceIndex = bestIndex;

                    IsDhcpEnabled = _interfaceInfo.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;

                    if (getInternetGateway == false)
                    {
                        Program.Log("Internet is working through " + _interfaceInfo.Name + " interface");
                        // The VPN adapter is recognised only by its description text; any other
                        // adapter carrying the route counts as not connected.
                        if (_interfaceInfo.Description.Contains("TAP") || _interfaceInfo.Description.Contains("JALLALOR"))
                        {
                            // Any status except Down is accepted here, unlike
                            // CheckConnectionOperationalStatus, which requires Up.
                            if (_interfaceInfo.OperationalStatus != OperationalStatus.Down)
                            {
                                Program.Log("Correct interface, returning connected status");
                                _connectionStatus = true;
                                // Remembers the adapter that held the route while connected, for
                                // use elsewhere in the program.
                                CurrentVpnInterface = _interfaceInfo;
                                CurrentVpnInterfaceIndex = _currentInterfaceIndex;
                            }
                            else
                            {
                                Program.Log("Incorrect interface, returning not connected status");
                                _connectionStatus = false;
                            }
                        }
                        else
                        {
                            Program.Log("Incorrect interface, returning not connected status");
                            _connectionStatus = false;
                        }

                        if (!_interfaceInfo.Description.Contains("TAP") && !_interfaceInfo.Description.Contains("JALLALOR")) InternetInterfaceIndex = _currentInterfaceIndex;
                    }
                    else
                    {
                        // Null-conditional: an interface with no gateway leaves InternetGateway
                        // null rather than throwing.
                        InternetGateway = _interfaceInfo.GetIPProperties().GatewayAddresses.FirstOrDefault()?.Address
                            .ToString();
                        try
                        {
                            Program.Log("Trying to get internet interface ip");
                            var unicastAddresses = _interfaceInfo.GetIPProperties().UnicastAddresses;
                            foreach (var ip in unicastAddresses)
                            {
                                // AddressFamily.InterNetworkV6 is the only enum name containing
                                // "V6", so this skips IPv6 entries and keeps IPv4 ones.
                                if (ip.Address.AddressFamily.ToString().Contains("V6"))
                                {
                                    continue;
                                }

                                // No break follows, so when an adapter has several IPv4 addresses
                                // the last one enumerated wins for address, mask and both byte
                                // arrays.
                                InternetInterfaceAddress = ip.Address.ToString();
                                _internetInterfaceAddressByte = ip.Address.GetAddressBytes();
                                InternetInterfaceMask = ip.IPv4Mask.ToString();
                                _internetInterfaceMaskByte = ip.IPv4Mask.GetAddressBytes();
                            }
                        }
                        catch
                        {
                            Program.Log("Error while trying to get internet interface ip");
                            // Fallback takes the first unicast address of any family and leaves
                            // the mask and byte fields from any earlier successful run.
                            InternetInterfaceAddress = _interfaceInfo.GetIPProperties().UnicastAddresses.FirstOrDefault()
                                ?.Address.ToString();
                        }

                        if (!_interfaceInfo.Description.Contains("TAP") && !_interfaceInfo.Description.Contains("JALLALOR")) InternetInterfaceIndex = _currentInterfaceIndex;
                    }
                }
                else
                {
                    Program.Log("No internet connection");
                    _connectionStatus = false;
                }

                _isNoInternet = false;
            }
            catch
            {
                _isNoInternet = true;
                _connectionStatus = false;
            }
            return _connectionStatus;
        }

        /// <summary>
        /// Matches the index against IPv4 interface indexes first, then falls back to IPv6 indexes.
        /// It returns null when nothing matches. SingleOrDefault throws if two interfaces report
        /// the same index.
        /// </summary>
        public static NetworkInterface GetNetworkInterfaceByIndex(UInt32 index)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4))
                .Select(thisInterface => new
                    {thisInterface, ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties()})
                .Where(d => d.ipv4Properties != null && d.ipv4Properties.Index == index)
                .Select(d => d.thisInterface)
                .SingleOrDefault() ?? NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv6))
                .Select(thisInterface => new
                    {thisInterface, ipv6Properties = thisInterface.GetIPProperties().GetIPv6Properties()})
                .Where(d => d.ipv6Properties != null && d.ipv6Properties.Index == index)
                .Select(d => d.thisInterface)
                .SingleOrDefault();
        }

        /// <summary>
        /// Returns true when a TAP adapter is known to exist afterwards, installing the driver if
        /// the driver is missing or no TAP adapter is active; false means installation did not
        /// produce one.
        /// </summary>
        public static bool ActivateTap()
        {
            DriverChangeState.EnableTap();

            if (DriverChangeState.NoTapDriver)
            {
                AddTap();
                if (!NetworkInterfaceHandler.TapExists)
                {
                    return false;
                }
                Program.Log("TAP successfully added");            
            }
            else
            {
                // Refreshing the active interface list first lets an already present adapter
                // short-circuit without reinstalling.
                NetworkInterfaceHandler.GetActiveInterfaces(true);
                
                if (NetworkInterfaceHandler.TapExists) return true;
                
                AddTap();
                if (!NetworkInterfaceHandler.TapExists)
                {
                    return false;
                }
                Program.Log("TAP successfully added");           
            }
            return true;
        }

        /// <summary>
        /// Reads the TAP install folder from the default value of HKLM\Software\TAP-Windows and
        /// runs its tapinstall.exe to install the tap0901 device from OemVista.inf. When the key is
        /// missing or the install throws, it marks TapExists false.
        /// </summary>
        private static void AddTap()
        {
            var tapPath = "";

            // The registry view matches the OS bitness so a 32-bit process still reads the 64-bit
            // key on 64-bit Windows.
            var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            using (reg = reg.OpenSubKey("Software\\TAP-Windows"))
            {
                // OpenSubKey returns null when the key is absent, so reg?. keeps tapPath empty
                // instead of throwing.
                var pathValue = reg?.GetValue(null);
                if (pathValue != null)
                {
                    tapPath = pathValue as string;
                    Program.Log("TAP path found: " + tapPath);
                }
            }

            if (tapPath != "")
            {
                try
                {
                    using var addTap = new Process
                    {
                        StartInfo =
                        {
                            FileName = tapPath + "\\bin\\tapinstall.exe",
                            Arguments = "install \"" + tapPath + "\\driver\\OemVista.inf\" tap0901",
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    addTap.Start();
                    // Blocks the caller until the installer exits; the exit code is not inspected.
                    addTap.WaitForExit();
                    // The interface list is refreshed after the install, so the caller's TapExists
                    // check sees the new adapter.
                    NetworkInterfaceHandler.GetActiveInterfaces(true);
                }
                catch (Exception e)
                {
                    Program.Log("TAP add error: ", e);
                    NetworkInterfaceHandler.TapExists = false;
                }
            }
            else
            {
                Program.Log("TAP path wasn't found in registry");
                NetworkInterfaceHandler.TapExists = false;
            }
        }

        /// <summary>
        /// Starts connection monitoring: one tick after 10000 ms = 10 s. Because AutoReset is
        /// false, OnTick re-arms the timer itself, so a tick never overlaps the next.
        /// </summary>
        public static void ConnectionManager()
        {
          
            _timer = new System.Timers.Timer(10000);

            _timer.Elapsed += OnTick;

            _timer.AutoReset = false;

            _timer.Enabled = true;

            Program.Log("Connection manager activated");

        }

        /// <summary>
        /// Runs on a thread-pool thread. A healthy interface with no OpenVPN restart in progress
        /// just re-arms the timer. Otherwise it restores DNS and stops the timer. It starts
        /// recovery unless the main area is missing or entering sleep mode.
        /// </summary>
        private static void OnTick(object source, ElapsedEventArgs e)
        {
            if (!CheckConnectionOperationalStatus() || Ovpn.IsOvpnRestarting)
            {
                // DNS is unblocked before deciding anything else, so name resolution works while
                // the tunnel is down.
                if (!Wfp.IsDnsReturned)
                {
                    if (!Wfp.DnsUnblockProcedure())
                    {                     
                        Program.Log("DnsUnblockProcedure error while connect is lost");
                    }
                }
                
                Program.Log("Connection lost on tick");
                if (ProgramState.CurrentMainArea != null)
                {
                    // CheckConnection also refreshes _currentInterfaceIndex, so a later
                    // ConnectionManager run watches whichever interface now has the route.
                    if (!CheckConnection() && !ProgramState.CurrentMainArea.IsEnteringSleepMode)
                    {
                        Program.Log("Connection lost. Not sleep mode");
                        _timer.Stop();
                        _timer.Close();
                        _timer.Dispose();
                        ConnectionInterrupted();
                    }
                    else if (ProgramState.CurrentMainArea.IsEnteringSleepMode)
                    {
                        Program.Log("Connection lost. Entering sleep mode");
                        _timer.Stop();
                        _timer.Close();
                        _timer.Dispose();
                    }
                    else
                    {
                        // Reached only when the route still goes through the VPN adapter. A second
                        // probe only changes the log text; recovery starts in both cases.
                        if (CheckConnection())
                        {
                            Program.Log("Connection lost, but app thinks it's alive. Not sleep mode");
                        }
                        else
                        {
                            Program.Log("Connection lost. Not sleep mode");
                        }

                        _timer.Stop();
                        _timer.Close();
                        _timer.Dispose();
                        ConnectionInterrupted();
                    }                    
                }
                else
                {
                    // With no main area there is no UI to drive a reconnect, so monitoring just
                    // ends.
                    _timer.Stop();
                    _timer.Close();
                    _timer.Dispose();
                }
            }
            else
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Acts only while the UI state is Connected. An active PPP connection takes priority over
        /// OpenVPN, and with neither active nothing happens.
        /// </summary>
        private static void ConnectionInterrupted()
        {
            Program.Log("Connection interrupted function");

            if (MainArea.CurrentMainArea.CurrentStateInvoke != ProgramState.State.Connected)
            {
                return;
            }

            if (Ppp.ActiveConnection != null)
            {
                ManagePpp();
            }
            else if (Ovpn.IsOvpnActive)
            {
                ManageOpenVpn();
            }

        }

        /// <summary>
        /// Reconnect loop for PPP connections. Each pass waits for internet, tears down the old
        /// connection, connects again, and waits up to 120 × 500 ms = 60 s for it to come up. A
        /// failed check starts another pass. The user leaving the TryingReconnect state, or
        /// reconnect being disabled, ends in the main menu.
        /// </summary>
        private static async void ManagePpp()
        {
            while (true)
            {
                if (ProgramState.ReconnectAutomatically && !SubscriptionHandler.IsExpired)
                {
                    MainArea.CurrentMainArea.StateTryingReconnectInvoke();

                    MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.TryingReconnect;

                    // Polls every 500 ms until CheckConnection stops throwing or the user changes
                    // state; the loop never times out.
                    if (_isNoInternet)
                    {
                        while (_isNoInternet &&
                               MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            CheckConnection();
                            await Task.Delay(500);
                        }
                    }

                    if (Ppp.ActiveConnection != null)
                    {
                        if (Ppp.ActiveConnection.IsConnected)
                        {
                            await Ppp.VpnDisconnect();
                        }
                        else
                        {
                            // A connection object that is not connected is just dropped, since
                            // there is nothing to disconnect.
                            Ppp.ActiveConnection = null;
                        }
                    }

                    // A state change here means the user cancelled during the wait, so no new
                    // connection is attempted.
                    if (MainArea.CurrentMainArea.CurrentStateInvoke != ProgramState.State.TryingReconnect)
                    {
                        if (!_isNoInternet)
                        {
                            MainMenuStateInternet();
                            break;
                        }

                        MainMenuStateNoInternet();
                        break;
                    }

                    ManagingConnection = true;
               
                    await Ppp.VpnConnect(ProgramState.CurrentVpnType, false);

                    ManagingConnection = false;

                    if (Ppp.ActiveConnection != null)
                    {
                        int count = 0;
                        while (!Ppp.ActiveConnection.IsConnected &&
                               MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            await Task.Delay(500);
                            count += 1;

                            // Caps the wait at 120 × 500 ms = 60 s so a connection that never
                            // comes up leads to a fresh attempt.
                            if (count >= 120)
                            {
                                break;
                            }
                        }

                        if (MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            // Connected only if the best route now goes through the VPN adapter;
                            // otherwise continue starts another full attempt.
                            if (CheckConnection())
                            {
                                MainArea.CurrentMainArea.StateConnectedInvoke();
                                MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.Connected;
                                // Monitoring restarts only after success, because OnTick disposed
                                // the previous timer.
                                ConnectionManager();

                                Program.Log("Reconnection attempt succeeded");
                                break;
                            }
                            continue;
                        }

                        MainMenuStateInternet();
                        break;
                    }

                    if (MainArea.CurrentMainArea.CurrentStateInvoke != ProgramState.State.TryingReconnect)
                    {
                        break;
                    }

                    // VpnConnect left no active connection while still reconnecting, so the whole
                    // attempt repeats.
                    continue;
                }

                if (!_isNoInternet)
                {
                    MainMenuStateInternet();
                }
                else
                {
                    MainMenuStateNoInternet();
                }

                break;
            }
        }

        /// <summary>
        /// Reconnect logic for OpenVPN. A handshake failure is handled first. Otherwise it stops
        /// the process and, for CurrentVpnType 3, rebuilds the stealth tunnel. It then starts or
        /// waits for the process and verifies the route, calling itself again when the check fails.
        /// Being async void, a recursive call runs synchronously only up to its first await.
        /// </summary>
        private static async void ManageOpenVpn()
        {          
            // For CurrentVpnType 3 a handshake failure skips this branch and goes through the
            // tunnel rebuild below.
            if (Ovpn.IsOvpnHandshakeFailed && ProgramState.CurrentVpnType != 3)
            {
                Ovpn.IsOvpnHandshakeFailed = false;
                // Clearing both flags first means the recursive call below goes straight to the
                // normal reconnect path instead of repeating this branch.
                Ovpn.IsOvpnRestarting = false;
                
                if (CheckConnection())
                {
                    Program.Log("Handshake failed — TCP connection established");
                    return;
                }
                if (!ProgramState.ReconnectAutomatically)
                {
                    if (!_isNoInternet)
                    {
                        Program.Log("Reconnect option disabled. Entering main menu state");
                        MainMenuStateInternet();
                        return;   
                    }
                    Program.Log("Reconnect option disabled. Entering main menu with no internet message");
                    MainMenuStateNoInternet();
                    return;
                }

                Program.Log("Reconnection attempt failed. Restarting...");
                ManageOpenVpn();
                return;
            }

            if (ProgramState.ReconnectAutomatically && !SubscriptionHandler.IsExpired)
            {
                MainArea.CurrentMainArea.StateTryingReconnectInvoke();

                MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.TryingReconnect;

                if (_isNoInternet)
                {
                    Program.Log("No internet");
                    // The process is stopped before waiting, so it is not retrying while there is
                    // no route.
                    if (Ovpn.VpnProcess != null)
                    {
                        if (!Ovpn.VpnProcess.HasExited)
                        {
                            Program.Log("Rebooting OpenVPN process");
                            Ovpn.DisableOvpn();
                        }
                    }

                    Program.Log("Start awaiting internet connection");
                    while (_isNoInternet &&
                           MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                    {
                        CheckConnection();
                        await Task.Delay(500);
                    }

                    Program.Log("Stop awaiting internet connection");

                    // Only CurrentVpnType 3 needs the SSL or SSH tunnel rebuilt before OpenVPN can
                    // start again.
                    if (ProgramState.CurrentVpnType == 3 &&
                        MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        await ManageTunnel();

                    // The process is restarted here only when no process object exists. Otherwise
                    // the checks under the IsOvpnActive reset below decide between waiting and
                    // starting.
                    if (Ovpn.VpnProcess == null)
                    {
                        if (MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            Program.Log("Restarting OpenVPN process");
                            Ovpn.StartOvpn();
                        }
                    }
                }
                else
                {
                    if (MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                    {
                        if (ProgramState.CurrentVpnType == 3)
                        {
                            Ovpn.DisableOvpn();
                            await ManageTunnel();
                        }
                        else
                        {
                            Ovpn.DisableOvpn();
                        }
                    }
                }

                // Reset so the wait loop below can watch this flag turn true again for the new
                // session.
                Ovpn.IsOvpnActive = false;
                if (MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                {
                    int i = 0;
                    if (Ovpn.VpnProcess != null)
                    {

                        if (!Ovpn.VpnProcess.HasExited)
                        {
                            Program.Log("OpenVPN process alive. waiting for restart");
                            // Waits up to 60 × 500 ms = 30 s for the running process to report a
                            // restart.
                            while (!Ovpn.IsOvpnRestarting &&
                                   MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                            {
                                await Task.Delay(500);
                                i++;
                                if (i >= 60) break;
                            }

                            Program.Log("OpenVPN restarting");
                        }
                        else
                        {
                            Program.Log("OpenVPN process dead. restarting process");
                            Ovpn.StartOvpn();
                        }
                    }
                    else
                    {
                        Program.Log("OpenVPN process dead. restarting process");
                        Ovpn.StartOvpn();
                   }

                    i = 0;
                    Program.Log("Wait until OpenVPN becomes active");

                    // Waits up to 360 × 1 s = 6 minutes. The wait ends early if the process exits
                    // or disappears, or if the user leaves TryingReconnect.
                    while (!Ovpn.IsOvpnActive && Ovpn.VpnProcess != null &&
                           !Ovpn.VpnProcess.HasExited &&
                           MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                    {
                        // A host-resolution failure restarts the process in place and clears the
                        // flag so the restart happens once per report.
                        if (Ovpn.IsOvpnCantResolveHost)
                        {
                            Program.Log("Can't resolve host. Restarting OpenVPN process");
                            Ovpn.DisableOvpn();
                            Ovpn.StartOvpn();
                            Ovpn.IsOvpnCantResolveHost = false;
                        }
                        await Task.Delay(1000);
                        i++;
                        if (i >= 360) break;
                    }

                    if (MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                    {
                        if (CheckConnection())
                        {
                            MainArea.CurrentMainArea.StateConnectedInvoke();

                            MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.Connected;
                            
                            ConnectionManager();

                            Program.Log("Reconnection attempt succeeded");
                        }
                        else
                        {
                            Program.Log("Reconnection attempt failed. Restarting...");
                            // Retries without limit while reconnect stays enabled; the recursive
                            // call returns at its first await, so the line after this block runs
                            // before the retry completes.
                            ManageOpenVpn();
                        }
                    }
                    else
                    {
                        MainMenuStateInternet();
                    }

                    // Cleared last so OnTick does not treat the reconnect window as a lost
                    // connection once monitoring resumes.
                    Ovpn.IsOvpnRestarting = false;
                }
                else if (!_isNoInternet)
                {
                    Program.Log("Reconnect interrupted. Entering main menu state");
                    MainMenuStateInternet();
                }
                else
                {
                    Program.Log("Reconnect interrupted. Entering main menu with no internet message");
                    MainMenuStateNoInternet();
                }
            }
            else if (!_isNoInternet)
            {
                Program.Log("Reconnect option disabled. Entering main menu state");
                MainMenuStateInternet();
            }
            else
            {
                Program.Log("Reconnect option disabled. Entering main menu with no internet message");
                MainMenuStateNoInternet();
            }
        }

        /// <summary>
        /// Rebuilds the stealth tunnel before OpenVPN starts: StealthVpnType 0 uses the SSL client,
        /// any other value the SSH client. Each attempt waits 5 s, starts the client on a
        /// background thread and waits up to 30 s while it is processing. Attempts repeat until the
        /// tunnel is alive or the state changes.
        /// </summary>
        private static async Task ManageTunnel()
        {
            Program.Log("Managing tunnel");

            if (ProgramState.StealthVpnType == 0)
            {
                if (!SslTunnel.IsAlive)
                {
                    // The old client is stopped before the first attempt so each start begins from
                    // a stopped client.
                    SslTunnel.SslClientStop();
                    int attempt = 1;

                    do
                    {
                        Program.Log("SSL tunnel is not alive, current try...: " + attempt);
                        await Task.Delay(5000);
                        Program.Log("Starting SSL thread");

                        // The event only confirms the worker thread has begun running; the thread
                        // does not signal when the client has started or connected.
                        var threadStart = new ManualResetEvent(false);
                        new Thread(() =>
                        {
                            Thread.CurrentThread.IsBackground = true;
                            threadStart.Set();
                            // With the kill switch on, the server's ExternalIp is used instead of
                            // Host, presumably avoiding DNS while traffic is blocked;
                            // ServerHandler.IncomingIndex selects the server.
                            SslTunnel.SslClientStart(!ProgramState.KillSwitch
                                ? ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].Host
                                : ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp);
                        }).Start();
                        threadStart.WaitOne();
                        threadStart.Dispose();

                        Program.Log("Waiting for SSL processing: " + SslTunnel.IsSslProcessing);

                        int j = 0;
                        while (SslTunnel.IsSslProcessing &&
                               MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            await Task.Delay(1000);
                            j++;
                            // Caps each attempt's wait at 30 × 1 s = 30 s before starting another
                            // attempt.
                            if (j >= 30) break;
                        }

                        attempt++;
                    } while (!SslTunnel.IsAlive &&
                             MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect);

                    // A state of Disconnecting makes every later TryingReconnect check in
                    // ManageOpenVpn fail, so no OpenVPN restart follows.
                    if (SslTunnel.IsSslProcessing ||
                        MainArea.CurrentMainArea.CurrentStateInvoke != ProgramState.State.TryingReconnect)
                    {
                        Program.Log("Couldn't establish SSL tunnel");

                        MainArea.CurrentMainArea.StateDisconnectingInvoke();

                        MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.Disconnecting;
                    }
                }
                else
                {
                    Program.Log("SSL tunnel is alive. Proceeding with OpenVPN");
                }
            }
            else
            {
                if (!SshTunnel.IsAlive)
                {
                    // Setting KeepAlive to false is the SSH counterpart of stopping the SSL client
                    // before retrying.
                    SshTunnel.KeepAlive = false;
                    int attempt = 1;
                    // Unlike the SSL branch, this loop checks the state before the first attempt,
                    // but IsAlive is already known false on entry.
                    while (!SshTunnel.IsAlive &&
                           MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                    {
                        Program.Log("SSH tunnel is not alive, current try...: " + attempt);
                        await Task.Delay(5000);
                        Program.Log("Starting SSH thread");

                        var threadStart = new ManualResetEvent(false);
                        new Thread(() =>
                        {
                            Thread.CurrentThread.IsBackground = true;
                            threadStart.Set();
                            SshTunnel.SshClientStart(!ProgramState.KillSwitch
                                ? ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].Host
                                : ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp);
                        }).Start();
                        threadStart.WaitOne();
                        threadStart.Dispose();

                        Program.Log("Waiting for SSH processing: " + SshTunnel.IsSshProcessing);

                        int j = 0;
                        while (SshTunnel.IsSshProcessing &&
                               MainArea.CurrentMainArea.CurrentStateInvoke == ProgramState.State.TryingReconnect)
                        {
                            await Task.Delay(1000);
                            j++;
                            if (j >= 30) break;
                        }

                        attempt++;
                    }

                    // Same outcome as the SSL branch: a stuck or cancelled attempt moves the UI to
                    // Disconnecting.
                    if (SshTunnel.IsSshProcessing ||
                        MainArea.CurrentMainArea.CurrentStateInvoke != ProgramState.State.TryingReconnect)
                    {
                        Program.Log("Couldn't establish SSH tunnel");

                        MainArea.CurrentMainArea.StateDisconnectingInvoke();

                        MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.Disconnecting;
                    }
                }
                else
                {
                    Program.Log("SSH tunnel is alive. Proceeding with OpenVPN");
                }
            }
        }

        /// <summary>
        /// Fallback used when internet is present. It tears down any PPP connection, OpenVPN
        /// process and stealth tunnel, then refreshes geolocation and switches the UI to the main
        /// menu. The disconnect warning is shown last.
        /// </summary>
        private static async void MainMenuStateInternet()
        {
            if (Ppp.ActiveConnection != null)
            {
                if (Ppp.ActiveConnection.IsConnected)
                {
                    await Ppp.VpnDisconnect();
                }
                else
                {
                    Ppp.ActiveConnection = null;
                }
            }

            // Cleared before stopping the process so nothing treats the dying session as active.
            Ovpn.IsOvpnActive = false;
            if (Ovpn.VpnProcess != null)
            {
                if (!Ovpn.VpnProcess.HasExited)
                {
                    Program.Log("OpenVPN process alive. disabling...");
                    Ovpn.DisableOvpn();
                }
            }

            // Tunnel cleanup applies only for CurrentVpnType 3, the only type for which
            // ManageTunnel builds one.
            if (ProgramState.CurrentVpnType == 3)
            {
                if (ProgramState.StealthVpnType == 0)
                {
                    SslTunnel.SslClientStop();
                }
                else
                {
                    SshTunnel.KeepAlive = false;
                }
            }

            MainArea.CurrentMainArea.GeolocationInvoke();

            MainArea.CurrentMainArea.StateMainMenuInvoke();

            MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.MainMenu;

            Program.Log("VPN has been disconnected");
            System.Windows.MessageBox.Show(Properties.Resources.MessageBoxVpnDisconnected, Properties.Resources.Warning,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Same teardown as MainMenuStateInternet, but it refreshes the IP with SetIpOnStart
        /// instead of geolocation and shows the no-internet warning.
        /// </summary>
        private static async void MainMenuStateNoInternet()
        {
            if (Ppp.ActiveConnection != null)
            {
                if (Ppp.ActiveConnection.IsConnected)
                {
                    await Ppp.VpnDisconnect();
                }
                else
                {
                    Ppp.ActiveConnection = null;
                }
            }

            Ovpn.IsOvpnActive = false;
            if (Ovpn.VpnProcess != null)
            {
                if (!Ovpn.VpnProcess.HasExited)
                {
                    Program.Log("OpenVPN process alive. disabling...");
                    Ovpn.DisableOvpn();
                }
            }

            if (ProgramState.CurrentVpnType == 3)
            {
                if (ProgramState.StealthVpnType == 0)
                {
                    SslTunnel.SslClientStop();
                }
                else
                {
                    SshTunnel.KeepAlive = false;
                }
            }

            MainArea.CurrentMainArea.SetIpOnStart();

            MainArea.CurrentMainArea.StateMainMenuInvoke();

            MainArea.CurrentMainArea.CurrentStateInvoke = ProgramState.State.MainMenu;

            Program.Log("VPN has been disconnected due to no internet connection");
            System.Windows.MessageBox.Show(Properties.Resources.MessageBoxNoInternetConnection, Properties.Resources.Warning,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        public static void SetNetworkPrefix()
        {
            int[] prefixOctets = new int[4];

            for (int i = 0; i < 4; i++)
            {
                // Only the first four bytes are read, which covers the IPv4 address and mask that
                // CheckConnection stores.
                prefixOctets[i] = _internetInterfaceAddressByte[i] & _internetInterfaceMaskByte[i];
            }

            NetworkPrefix = string.Join(".", prefixOctets);
        }
    }
}
