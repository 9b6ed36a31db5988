/*
 * Dials and hangs up PPP-family VPN connections through Program.Vpn, keeping the live connection
 * in ActiveConnection for other code to poll. VpnConnect builds the parameters from the incoming
 * server and the subscription, and it retries once with badConnection set when the first dial
 * returns null. VpnDisconnect hangs up and clears ActiveConnection even when hanging up throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using JallaLor.Core.Vpn;

namespace JallaLor.Logic
{
    public static class Ppp
    {
        /// <summary>
        /// Null when no dial succeeded or after a disconnect, and WaitForConnection treats null as
        /// failure.
        /// </summary>
        public static VpnConnection ActiveConnection;
        public static bool IsJallaLorAlreadyConnected;
        public static bool IsNonJallaLorAlreadyConnected;

        //vpnType is the VPNType index: 0 PPTP, 1 L2TP and 4 IKEv2 match VpnConnectionType
        public static async Task VpnConnect(int vpnType, bool badConnection)
        {
            var server = ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex];
            var subscription = ApiComm.CurrentSubscriptionData.Subscription;
            Program.Log("Dialing " + (VpnConnectionType) vpnType + " connection to " + server.Host +
                        (badConnection ? " through another entry" : ""));

            // In kill switch mode the external IP is dialed instead of the host name.
            ActiveConnection = await Program.Vpn.ConnectAsync((VpnConnectionType) vpnType,
                new PptpL2TpConnectionParams
                {
                    Host = !ProgramState.KillSwitch ? server.Host : server.ExternalIp,
                    Login = subscription.VpnLogin,
                    Password = subscription.VpnPassword
                }, badConnection, Program.Vpn.GetCurrentRasEntryName());

            // The recursion stops after one retry, because the second call passes badConnection as
            // true.
            if (ActiveConnection == null && !badConnection)
            {
                Program.Log("Dial failed on entry " + Program.Vpn.GetCurrentRasEntryName());
                await VpnConnect(vpnType, true);
            }
        }

        public static async Task VpnDisconnect()
        {
            // Expects ActiveConnection to be non-null; Connect.Disconnect checks this before
            // calling.
            Program.Log("Hanging up " + ActiveConnection.Name);
            try
            {
                await ActiveConnection.DisconnectAsync();
            }
            catch (Exception e)
            {
                Program.Log("Hang up error", e);
                MessageBox.Show(Properties.Resources.MessageBoxFailedDisconnectAttempt, Properties.Resources.Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Cleared whether or not the hang up threw.
            ActiveConnection = null;
        }
    }
}
