/*
 * Runs the connect button's action according to the main area's current state. From Connected it
 * tears the VPN down, and during an attempt it stops that attempt. From the main menu it checks
 * the subscription, the network and existing connections, saves the chosen protocol and starts
 * either the OpenVPN path (types 2 and 3) or the PPP dial. Both paths end in WaitForConnection,
 * which polls the main area's state, and the state is read again afterwards so that a stop by the
 * user leads to Disconnect rather than Connected. Disconnect clears the PPP connection and the
 * OpenVPN flag and returns the UI to the main menu.
 */
using System.Configuration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JallaLor.Core.Domain;
using JallaLor.UserControls;

namespace JallaLor.Logic
{
    public class Connect
    {
        /// <summary>
        /// Every state check and state transition in this class goes through this area's Invoke
        /// members.
        /// </summary>
        private readonly MainArea _mainArea;

        public Connect(MainArea mainArea)
        {
            _mainArea = mainArea;
        }

        /// <summary>
        /// States other than Connected, the two trying states and MainMenu return without any
        /// change.
        /// </summary>
        public async Task ConnectProcedure()
        {
            switch (_mainArea.CurrentStateInvoke)
            {
                case ProgramState.State.Connected:
                    Program.Log("Disconnecting");
                    // The UI shows Disconnecting first, so the state is visible while the hang up
                    // is awaited.
                    _mainArea.StateDisconnectingInvoke();
                    await Disconnect();
                    return;
                case ProgramState.State.TryingConnect:
                case ProgramState.State.TryingReconnect:
                    // While VpnState.ManagingConnection is set, the stop is refused with a message
                    // and the state is left as it is.
                    if (VpnState.ManagingConnection)
                    {
                        MessageBox.Show(Properties.Resources.MessageBoxManagingConnection,
                            Properties.Resources.Information, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    //The attempt waiting on the state sees the change and goes back to the main menu
                    Program.Log("Connection attempt stopped by user");
                    _mainArea.StateDisconnectingInvoke();
                    return;
                case ProgramState.State.MainMenu:
                    break;
                default:
                    return;
            }

            // The checks run in order: expired subscription, no network, then a connection already
            // up to the chosen server. Each one shows its own message and leaves the state at
            // MainMenu.
            if (SubscriptionHandler.IsExpired)
            {
                Program.Log("Subscription expired");
                MessageBox.Show(Properties.Resources.MessageBoxSubscriptionExpired, Properties.Resources.Warning,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Program.Log("No internet connection");
                MessageBox.Show(Properties.Resources.MessageBoxNoInternet, Properties.Resources.Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // StartOvpn and Ppp.VpnConnect read the same ServerHandler.IncomingIndex, so all three
            // use this server as long as the index stays unchanged.
            var server = ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex];
            VpnState.InitActiveVpnConnections();
            // A match on either the host name or the external IP counts, because kill switch mode
            // dials the external IP.
            var sameServerConnection = VpnState.Connections.FirstOrDefault(c => c.Host == server.Host || c.Host == server.ExternalIp);
            if (sameServerConnection != null)
            {
                Program.Log("Already connected to " + server.Host + " through " + sameServerConnection.Name);
                // Connection names containing JALLALOR are treated as this program's own; any
                // other name gets the PPP message.
                MessageBox.Show(sameServerConnection.Name.Contains("JALLALOR")
                        ? Properties.Resources.MessageBoxAlreadyConnectedJallaLor
                        : Properties.Resources.MessageBoxAlreadyConnectedPpp, Properties.Resources.Warning,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These flags are recorded before dialing, so later code can tell this program's
            // connections from other connections that were already up.
            Ppp.IsJallaLorAlreadyConnected = VpnState.Connections.Any(c => c.Name.Contains("JALLALOR"));
            Ppp.IsNonJallaLorAlreadyConnected = VpnState.Connections.Any(c => !c.Name.Contains("JALLALOR"));

            int vpnType = _mainArea.GetCurrentVpnTypeInvoke();
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer yields null when LastProtocol is absent, so the key has to exist in the
            // exe config's appSettings.
            configuration.AppSettings.Settings["LastProtocol"].Value = vpnType.ToString();
            configuration.Save();
            // ConnectOvpn and WaitForConnection read CurrentVpnType to choose between OpenVPN and
            // PPP, so it is set before either runs.
            ProgramState.CurrentVpnType = vpnType;
            //Internet interface, gateway and routes as they are before the VPN changes them
            RouteChangeState.GetRouteTableOnStart();

            string error;
            // OpenVPN types wait under TryingConnect and PPP types under Connecting, and
            // WaitForConnection is given the matching state to watch.
            if (vpnType == 2 || vpnType == 3)
            {
                _mainArea.StateTryingConnectInvoke();
                error = await ConnectOvpn(server);
            }
            else
            {
                _mainArea.StateConnectingInvoke();
                await Ppp.VpnConnect(vpnType, false);
                // A failed dial leaves Ppp.ActiveConnection null, so the wait returns false on its
                // first pass and the generic PPP error is used.
                error = await WaitForConnection(ProgramState.State.Connecting)
                    ? null
                    : Properties.Resources.MessageBoxPppSomethingWentWrong;
            }

            // If the user stopped the attempt, the state is no longer Connecting or TryingConnect,
            // so the attempt is torn down without any message, even when error is null.
            var state = _mainArea.CurrentStateInvoke;
            if (state != ProgramState.State.Connecting && state != ProgramState.State.TryingConnect)
            {
                await Disconnect();
                return;
            }

            if (error == null)
            {
                Program.Log("Connection established");
                _mainArea.StateConnectedInvoke();
                // The state is also assigned directly, so it reads Connected before
                // VpnState.ConnectionManager starts.
                _mainArea.CurrentStateInvoke = ProgramState.State.Connected;
                VpnState.ConnectionManager();
                return;
            }

            Program.Log("Connection attempt failed");
            // Disconnect runs before the message box, so the UI is already back at the main menu
            // while the error is shown.
            await Disconnect();
            MessageBox.Show(error, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        //OpenVPN, behind the SSL or SSH tunnel for StealthVPN; returns the failure message or null when connected
        private async Task<string> ConnectOvpn(Server server)
        {
            // ActivateTap runs on a pool thread, and a false result ends the attempt before any
            // tunnel or process is started.
            if (!await Task.Run(VpnState.ActivateTap))
                return Properties.Resources.MessageBoxTapDriverError;

            if (ProgramState.CurrentVpnType == 3)
            {
                // Stealth ports are loaded only when not yet cached in ProgramState; the second
                // null check catches a failed load.
                if (ProgramState.StealthPorts == null)
                    await ApiComm.LoadStealthPortsAsync();
                if (ProgramState.StealthPorts == null)
                    return Properties.Resources.MessageBoxLoadStealthError;

                // A StealthVpnType of 0 selects the SSL tunnel; any other value selects SSH.
                bool isSsl = ProgramState.StealthVpnType == 0;
                string host = !ProgramState.KillSwitch ? server.Host : server.ExternalIp;
                // The tunnel client runs on its own background thread. The loop polls every 500 ms
                // until the tunnel reports alive, the thread ends, or the state leaves
                // TryingConnect.
                var tunnel = new Thread(() =>
                {
                    if (isSsl) SslTunnel.SslClientStart(host);
                    else SshTunnel.SshClientStart(host);
                }) {IsBackground = true};
                tunnel.Start();
                while (tunnel.IsAlive && !(isSsl ? SslTunnel.IsAlive : SshTunnel.IsAlive) &&
                       _mainArea.CurrentStateInvoke == ProgramState.State.TryingConnect)
                    await Task.Delay(500);

                // Any of the loop's three exits can land here. A user stop without a live tunnel
                // also returns the tunnel error, which ConnectProcedure then drops because the
                // state has changed.
                if (!(isSsl ? SslTunnel.IsAlive : SshTunnel.IsAlive))
                    return isSsl ? Properties.Resources.MessageBoxSslError : Properties.Resources.MessageBoxSshError;
            }

            // StartOvpn downloads the config, so it runs on a pool thread; false means there was
            // no config to run.
            if (!await Task.Run(Ovpn.StartOvpn))
                return Properties.Resources.MessageBoxCreatingConfigError;

            return await WaitForConnection(ProgramState.State.TryingConnect)
                ? null
                : Properties.Resources.MessageBoxFailedAttemptCheckOvpnLog;
        }

        //Waits up to two minutes for the VPN to come up and carry the traffic, while the attempt is not stopped
        private async Task<bool> WaitForConnection(ProgramState.State state)
        {
            // The check runs once per second, at most 120 times, and only while the state still
            // equals the one passed in.
            bool isOvpn = ProgramState.CurrentVpnType == 2 || ProgramState.CurrentVpnType == 3;
            for (int i = 0; i < 120 && _mainArea.CurrentStateInvoke == state; i++)
            {
                // A dead OpenVPN process or a missing PPP connection ends the wait at once as a
                // failure.
                if (isOvpn ? Ovpn.VpnProcess.HasExited : Ppp.ActiveConnection == null)
                    return false;
                // Both the protocol's own up flag and VpnState.CheckConnection have to pass in the
                // same iteration.
                if ((isOvpn ? Ovpn.IsOvpnActive : Ppp.ActiveConnection.IsConnected) && VpnState.CheckConnection())
                    return true;
                await Task.Delay(1000);
            }

            // This is reached on timeout or when the state changed, for example after the user
            // stopped the attempt.
            return false;
        }

        private async Task Disconnect()
        {
            if (Ppp.ActiveConnection != null)
            {
                // A PPP connection that is not connected is only dropped from Ppp and is not hung
                // up.
                if (Ppp.ActiveConnection.IsConnected)
                    await Ppp.VpnDisconnect();
                else
                    Ppp.ActiveConnection = null;
            }

            // Only the OpenVPN active flag is cleared here; the UI then returns to the main menu
            // and the geolocation is refreshed.
            Ovpn.IsOvpnActive = false;
            _mainArea.StateMainMenuInvoke();
            _mainArea.GeolocationInvoke();
        }
    }
}
