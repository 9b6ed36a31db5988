/*
 * Hosts the app's main window and tray icon. The constructor creates the shared areas, reads the
 * simple/pro setting and chooses the starting page, and the tray menu handlers forward to MainArea
 * and SettingsArea controls by raising their Click events. Closing only hides the window; the
 * tray's exit item disconnects, undoes system changes, saves the settings and shuts down.
 * LogOutDisconecting blocks its caller in a nested dispatcher frame until the connection state
 * returns to MainMenu.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JallaLor.Logic;
using JallaLor.UserControls;

namespace JallaLor.Windows
{
    /// <summary>
    ///     Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public static bool IsMenuDisabled;
        /// <summary>
        /// When set, closing the window really closes it and disposes the tray icon instead of
        /// hiding to the tray.
        /// </summary>
        public bool IsLoginOpening;

        public MainWindow()
        {
            // Published before the areas are built, so the window is reachable through
            // ProgramState from the start.
            ProgramState.CurrentMainWindow = this;
            InitializeComponent();
            // The tray icon must exist before the first balloon, even when the window starts hidden
            TaskbarIcon.ForceCreate(false);
            Program.Log("Main window start initializing");
            // The kill switch and LAN filters need the internet interface before any connection
            RouteChangeState.GetRouteTableOnStart();

            // PersonalArea selects the subscription, which fills MainArea and the tray menus
            ProgramState.CurrentMainArea = new MainArea();
            ProgramState.CurrentPersonalArea = new PersonalArea();
            ProgramState.CurrentSettingsArea = new SettingsArea();
            ProgramState.CurrentPortForwardingArea = new PortForwardingArea();

            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // SaveSettings writes bool.ToString(), that is True or False, so this exact comparison
            // reads back the saved value.
            ProgramState.IsSimpleAppVersion = configuration.AppSettings.Settings["SimpleAppVersion"].Value == "True";
            // The switch shows the pro mode, so it is checked when the simple version is off.
            ProgramState.CurrentMainArea.SimpleProSwitch.IsChecked = !ProgramState.IsSimpleAppVersion;
            if (ProgramState.CurrentPersonalArea.IsNoActiveSubscriptions)
            {
                // Without an active subscription, the connect, disconnect, server and outlet menus
                // are disabled and the personal area is shown instead of the VPN page.
                DisableTrayElements(true, true, true, true, true, false, false, false);
                ContentControl.Content = ProgramState.CurrentPersonalArea;
                UserProfileWrap.Background = Brushes.White;
            }
            else
            {
                if (ProgramState.IsSimpleAppVersion)
                    ProgramState.CurrentMainArea.HideAllToSimple();
                else
                    ProgramState.CurrentMainArea.VisibleAllToPro(false);
                ContentControl.Content = ProgramState.CurrentMainArea;
                VpnWrap.Background = Brushes.White;
                // Queued at ApplicationIdle so the click runs after startup work is done; the
                // state is checked again because a connection may already be under way by then.
                if (ProgramState.ConnectOnStart)
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action) delegate
                    {
                        Program.Log("Connect on start");
                        if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.MainMenu)
                            ProgramState.CurrentMainArea.ConnectButton.RaiseEvent(
                                new RoutedEventArgs(ButtonBase.ClickEvent));
                    });
            }

            // LoginHandler shows the window; with MinimizeOnStart it goes straight on to the tray
            if (ProgramState.MinimizeOnStart)
                Loaded += delegate { Hide(); };
            Program.Log("Main window stopped initializing");
        }

        // Flags: connect, disconnect, incoming server, outgoing server, outlet, navigation (Vpn, UserProfile, Settings), kill switch, exit
        public void EnableTrayElements(bool connect, bool disconnect, bool incomingServer, bool outgoingServer,
            bool outlet, bool navigation, bool killswitch, bool exit)
        {
            // The flags map by position to the groups in SetTrayElements.
            SetTrayElements(true, connect, disconnect, incomingServer, outgoingServer, outlet, navigation, killswitch,
                exit);
        }

        public void DisableTrayElements(bool connect, bool disconnect, bool incomingServer, bool outgoingServer,
            bool outlet, bool navigation, bool killswitch, bool exit)
        {
            SetTrayElements(false, connect, disconnect, incomingServer, outgoingServer, outlet, navigation, killswitch,
                exit);
        }

        /// <summary>
        /// selected[i] controls elements[i], and false entries leave that group unchanged rather
        /// than reversing it; for example, DisableTrayElements(true, true, true, true, true, false,
        /// false, false) turns off only the first five groups.
        /// </summary>
        private void SetTrayElements(bool isEnabled, params bool[] selected)
        {
            UIElement[][] elements =
            {
                new UIElement[] {ConnectMenu}, new UIElement[] {DisconnectMenu}, new UIElement[] {IncomingServerMenu},
                new UIElement[] {OutgoingServerMenu}, new UIElement[] {OutletMenu},
                new UIElement[] {Vpn, UserProfile, Settings}, new UIElement[] {KillswitchMenu},
                new UIElement[] {ExitMenu}
            };
            // Runs over the eight flags passed by the two public wrappers.
            for (var i = 0; i < selected.Length; i++)
                if (selected[i])
                    foreach (var element in elements[i])
                        element.IsEnabled = isEnabled;
        }

        public void ShowBalloonConnected()
        {
            TaskbarIcon.ShowBalloonTip("JallaLor", Properties.Resources.StatusConnected);
        }

        public void ShowBalloonDisconnected()
        {
            TaskbarIcon.ShowBalloonTip("JallaLor", Properties.Resources.StatusDisconnected);
        }

        /// <summary>
        /// Removes the highlight from all three navigation panels; callers then whiten the one they
        /// show.
        /// </summary>
        public void UnfocusPanel()
        {
            VpnWrap.Background = null;
            UserProfileWrap.Background = null;
            SettingsWrap.Background = null;
        }

        /// <summary>
        /// Writes into keys that must already exist in the exe configuration, all stored as
        /// strings; LastProtocol stores the VPNType combo index.
        /// </summary>
        public void SaveSettings()
        {
            Program.Log("Saving settings");
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configuration.AppSettings.Settings;
            settings["LastLanguage"].Value = Program.Language.ToString();
            settings["LastSubscriptionId"].Value = PersonalArea.SelectedSubscriptionId.ToString();
            settings["LastProtocol"].Value = ProgramState.CurrentMainArea.VPNType.SelectedIndex.ToString();
            settings["SimpleAppVersion"].Value = ProgramState.IsSimpleAppVersion.ToString();
            settings["AutoReconnect"].Value = ProgramState.ReconnectAutomatically.ToString();
            settings["ConnectOnStart"].Value = ProgramState.ConnectOnStart.ToString();
            settings["MinimizeOnStart"].Value = ProgramState.MinimizeOnStart.ToString();
            settings["CheckUpdatesOnStart"].Value = ProgramState.CheckUpdatesOnStart.ToString();
            settings["KillSwitch"].Value = ProgramState.KillSwitch.ToString();
            settings["AutoSwitchAddress"].Value = ProgramState.AutoSwitchAddress.ToString();
            settings["AutoSwitchServer"].Value = ProgramState.AutoSwitchServer.ToString();
            settings["EnterSleepDisableVpn"].Value = ProgramState.EnterSleepDisableVpn.ToString();
            settings["DisableSleepActiveVpn"].Value = ProgramState.DisableSleepActiveVpn.ToString();
            settings["DisableIpv6"].Value = ProgramState.DisableIpv6.ToString();
            settings["SynchronizeTimeZone"].Value = ProgramState.SynchronizeTimeZone.ToString();
            settings["UseSecureDns"].Value = ProgramState.UseSecureDns.ToString();
            settings["OvpnOverTcp"].Value = ProgramState.OvpnOverTcp.ToString();
            settings["AddToWindowsStartup"].Value = ProgramState.AddToWindowsStartup.ToString();
            settings["StealthVpnType"].Value = ProgramState.StealthVpnType.ToString();
            configuration.Save();
        }

        public void LogOutDisconecting()
        {
            Program.Log("Disconnecting before leaving");
            var mainArea = ProgramState.CurrentMainArea;
            // Raised once here; the timer below raises it again only when the state reads
            // Connected.
            mainArea.ConnectButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

            // Keeps the dispatcher running until the state machine is back in the main menu; a connection that
            // was still being set up is disconnected once it is up
            var frame = new DispatcherFrame();
            // Ticks every 100 ms at Background priority on this window's dispatcher while the
            // nested frame runs.
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, delegate
            {
                if (mainArea.CurrentState == ProgramState.State.Connected)
                    mainArea.ConnectButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Setting Continue to false makes PushFrame return, so this method returns only
                // once the state is MainMenu.
                frame.Continue = mainArea.CurrentState != ProgramState.State.MainMenu;
            }, Dispatcher);
            Dispatcher.PushFrame(frame);
            // Stopped after the frame exits so it no longer raises clicks.
            timer.Stop();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // With IsLoginOpening set, the close goes ahead and the tray icon is disposed so it
            // does not remain in the tray.
            if (IsLoginOpening)
            {
                TaskbarIcon.Dispose();
                return;
            }

            // The window hides to the tray; the tray's exit item closes the app
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// The clicked TextBlock sits in a Border, which gets the highlight; any sender other than
        /// Vpn or UserProfile opens Settings.
        /// </summary>
        private void Navigation_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnfocusPanel();
            ((Border) ((TextBlock) sender).Parent).Background = Brushes.White;
            if (sender == Vpn)
                ContentControl.Content = ProgramState.CurrentMainArea;
            else if (sender == UserProfile)
                ContentControl.Content = ProgramState.CurrentPersonalArea;
            else
                ContentControl.Content = ProgramState.CurrentSettingsArea;
        }

        private void ConnectMenu_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Tray connect/disconnect clicked");
            ProgramState.CurrentMainArea.ConnectButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void ServerMenu_Click(object sender, RoutedEventArgs e)
        {
            // Server items are tagged with their index, outlet items with "numOutlet" or "numServer numOutlet"
            var mainArea = ProgramState.CurrentMainArea;
            // Only the incoming menu targets IncomingCombo; clicks from the outgoing and outlet
            // menus select in OutgoingCombo.
            var serverCombo = sender == IncomingServerMenu ? mainArea.IncomingCombo : mainArea.OutgoingCombo;
            // The handler sits on the parent menu, so OriginalSource is the nested item actually
            // clicked.
            var tag = ((MenuItem) e.OriginalSource).Tag;
            if (tag is int serverIndex)
            {
                Program.Log("Tray server clicked");
                serverCombo.SelectedIndex = serverIndex;
            }
            else if (tag is string outlet)
            {
                Program.Log("Tray outlet clicked");
                var numbers = outlet.Split(' ');
                // For example, tag "3 1" selects server 3 and outlet 1, while tag "1" selects only
                // outlet 1 on the current server.
                if (numbers.Length == 2)
                    serverCombo.SelectedIndex = int.Parse(numbers[0]);
                mainArea.OutletChoose.SelectedIndex = int.Parse(numbers[numbers.Length - 1]);
            }
        }

        private void KillswitchMenu_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Tray killswitch clicked");
            var killSwitch = ProgramState.CurrentSettingsArea.KillSwitch;
            // Setting IsChecked in code does not raise Click, so the event is raised to run the
            // settings handler; an unset value becomes checked.
            killSwitch.IsChecked = killSwitch.IsChecked != true;
            killSwitch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void OpenMenu_Click(object sender, RoutedEventArgs e)
        {
            Show();
            // Restores a minimized window before activating it.
            WindowState = WindowState.Normal;
            Activate();
        }

        private void AboutMenu_Click(object sender, RoutedEventArgs e)
        {
            // Reuses an About window that is already open instead of opening a second one.
            var aboutWindow = Application.Current.Windows.OfType<AboutWindow>().FirstOrDefault() ?? new AboutWindow();
            aboutWindow.Show();
            aboutWindow.Activate();
        }

        private void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.MessageBoxCloseApp, Properties.Resources.Warning,
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return;

            // Blocks here until the connection is torn down, before the system changes below are
            // undone.
            if (ProgramState.CurrentMainArea.CurrentState != ProgramState.State.MainMenu)
                LogOutDisconecting();
            // Each restore is guarded by its own flag, so only changes still in place are undone;
            // the WFP engine is closed after the filter and DNS procedures.
            if (ProgramState.KillSwitch)
            {
                Wfp.UnblockConnectionProcedure();
                Wfp.DeleteUnblockLanProcedure();
            }

            if (!Wfp.IsDnsReturned)
                Wfp.DnsUnblockProcedure();
            if (Wfp.IsEngineInitialized)
                Wfp.CloseWfpEngine();
            if (!TimeZoneChange.IsTimezoneReturned)
                TimeZoneChange.ReturnTimeZone();
            if (!Ip.IsIpv6Returned)
                Ip.EnableIpv6();

            Program.Log("Deleting JALLALOR connection entries...");
            // Deletes the app's RAS entries before the settings are saved and the application
            // shuts down.
            Program.Vpn.DeleteRasEntries();
            SaveSettings();
            Program.Log("Shutting down application from main window...");
            Application.Current.Shutdown();
        }
    }
}
