/*
 * Holds the application's shared static state: the live window and area instances, tray menu
 * items, the connection state enum and the settings flags that MainWindow.SaveSettings writes to
 * the exe configuration. Other classes read and write these fields directly, so the window
 * constructor must set the area references before anything uses them.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using JallaLor.Core.Domain;
using JallaLor.UserControls;
using MainWindow = JallaLor.Windows.MainWindow;

namespace JallaLor.Logic
{
    public static class ProgramState
    {
        //Connection states; everything above MainMenu means the connection is busy
        public enum State
        {
            Disconnected,
            /// <summary>
            /// MainMenu has the same value 0 as Disconnected, so a check against either name
            /// matches the same state.
            /// </summary>
            MainMenu = Disconnected,
            Connecting,
            TryingConnect,
            Connected,
            TryingReconnect,
            Disconnecting
        }

        /// <summary>
        /// Folder of the running assembly; Updater.exe and the logs folder are located relative to
        /// it.
        /// </summary>
        public static readonly string ProgramPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static MainWindow CurrentMainWindow;
        public static MainArea CurrentMainArea;
        public static PersonalArea CurrentPersonalArea;
        public static SettingsArea CurrentSettingsArea;
        public static PortForwardingArea CurrentPortForwardingArea;

        public static MenuItem PreviousIncomingServerMenu;
        public static MenuItem PreviousOutgoingServerMenu;
        public static MenuItem PreviousOutletMenu;
        public static MenuItem PreviousOutletSelection;

        /// <summary>
        /// The SSL and SSH tunnels try its SslPorts and SshPorts in list order.
        /// </summary>
        public static StealthPort StealthPorts;

        //VPNType index: 0 PPTP, 1 L2TP, 2 OpenVPN, 3 StealthVPN, 4 IKEv2
        public static int CurrentVpnType;
        //0 SSL, 1 SSH
        public static int StealthVpnType;
        //Index of the period in the settings combo, -1 when switched off
        public static int AutoSwitchAddress = -1;
        public static int AutoSwitchServer = -1;

        public static bool AddToWindowsStartup;
        public static bool CheckUpdatesOnStart;
        public static bool ConnectOnStart;
        public static bool DisableIpv6;
        public static bool DisableSleepActiveVpn;
        public static bool EnterSleepDisableVpn;
        public static bool IsDisconnected = true;
        public static bool IsSimpleAppVersion;
        public static bool KillSwitch;
        public static bool MinimizeOnStart;
        public static bool OvpnOverTcp;
        public static bool ReconnectAutomatically;
        public static bool SynchronizeTimeZone;
        public static bool UseSecureDns;

        /// <summary>
        /// Matches the windows' Name property, not their titles, and is true as soon as any open
        /// window of the application has that name.
        /// </summary>
        public static bool IsWindowOpen(string name)
        {
            return Application.Current.Windows.OfType<Window>().Any(window => window.Name == name);
        }
    }
}
