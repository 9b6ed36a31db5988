/*
 * Backs the settings panel. When the control is initialized, it reads each option from the
 * executable's configuration file into the static ProgramState fields and into the matching toggle
 * or combo. Each click handler writes the new value back to ProgramState and, for options with a
 * live effect, applies it at once while a VPN connection is up, through Wfp, Ip, TimeZoneChange,
 * SleepModeHandler or the Windows Task Scheduler. Where that fails, the handler reverts the flag
 * and the control. Sign-out runs from LogOut_Click through DisableEverything to AppLogOut, which
 * undoes system changes before replacing the main window with a login window.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32.TaskScheduler;
using JallaLor.Core.Domain;
using JallaLor.Logic;
using JallaLor.Windows;

namespace JallaLor.UserControls
{
    public partial class SettingsArea
    {
        /// <summary>
        /// The last feedback window this control created. A later click brings this window back
        /// instead of opening a second one. It is only assigned in Feedback_Click.
        /// </summary>
        private FeedbackWindow _currentFeedback;

        /// <summary>
        /// The Initialized handler is attached before InitializeComponent, so it is in place for an
        /// Initialized event raised while the XAML content is being loaded.
        /// </summary>
        public SettingsArea()
        {
            Initialized += SettingsArea_Initialized;
            InitializeComponent();
        }

        /// <summary>
        /// Reads the combo's SelectedIndex on the control's UI thread through a synchronous
        /// Dispatcher.Invoke, so callers on other threads get the current value. If Dispatcher is
        /// null, the invoke is skipped and 0 is returned. An empty selection yields -1.
        /// </summary>
        internal int GetAutoSwitchAddressIndex()
        {
            var index = 0;
            Dispatcher?.Invoke(delegate { index = AutoSwitchAddressCombo.SelectedIndex; });
            return index;
        }

        /// <summary>
        /// Same pattern as GetAutoSwitchAddressIndex, for the server combo: a synchronous read on
        /// the UI thread, 0 when there is no Dispatcher, -1 when nothing is selected.
        /// </summary>
        internal int GetAutoSwitchServerIndex()
        {
            var index = 0;
            Dispatcher?.Invoke(delegate { index = AutoSwitchServerCombo.SelectedIndex; });
            return index;
        }

        /// <summary>
        /// Loads every option from the app's own .config file, one region per key. For most boolean
        /// keys, "False" or an empty string means off, and any other text means on. For example,
        /// "True", "true" or "yes" all switch Reconnect on. The switch style
        /// "AnimatedSwitchEnabled" is assigned only in the on branches; off controls keep the style
        /// set in XAML.
        /// </summary>
        private void SettingsArea_Initialized(object sender, EventArgs e)
        {
            Program.Log("Start settings area initializing");

            // ConfigurationUserLevel.None opens the configuration shared by all users next to the
            // executable, not a per-user file.
            var config =
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            #region Reconnect

            // Only the exact strings "False" and "" disable this option. The comparison is
            // case-sensitive, so "false" turns it on.
            if (config.AppSettings.Settings["AutoReconnect"].Value == "False" ||
                config.AppSettings.Settings["AutoReconnect"].Value == "")
            {
                ProgramState.ReconnectAutomatically = false;
                ReconnectAutomatically.IsChecked = false;
            }
            else
            {
                ProgramState.ReconnectAutomatically = true;
                ReconnectAutomatically.IsChecked = true;
                ReconnectAutomatically.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Connect on start

            if (config.AppSettings.Settings["ConnectOnStart"].Value == "False" ||
                config.AppSettings.Settings["ConnectOnStart"].Value == "")
            {
                ProgramState.ConnectOnStart = false;
                ConnectOnStart.IsChecked = false;
            }
            else
            {
                ProgramState.ConnectOnStart = true;
                ConnectOnStart.IsChecked = true;
                ConnectOnStart.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Minimize on start

            if (config.AppSettings.Settings["MinimizeOnStart"].Value == "False" ||
                config.AppSettings.Settings["MinimizeOnStart"].Value == "")
            {
                ProgramState.MinimizeOnStart = false;
                MinimizeOnStart.IsChecked = false;
            }
            else
            {
                ProgramState.MinimizeOnStart = true;
                MinimizeOnStart.IsChecked = true;
                MinimizeOnStart.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Check updates on start

            // Unlike most keys here, an empty value turns this option on: only the literal "False"
            // switches it off.
            if (config.AppSettings.Settings["CheckUpdatesOnStart"].Value == "False")
            {
                ProgramState.CheckUpdatesOnStart = false;
                CheckUpdatesOnStart.IsChecked = false;
            }
            else
            {
                ProgramState.CheckUpdatesOnStart = true;
                CheckUpdatesOnStart.IsChecked = true;
                CheckUpdatesOnStart.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Killswitch

            //kill switch
            if (config.AppSettings.Settings["KillSwitch"].Value == "False" ||
                config.AppSettings.Settings["KillSwitch"].Value == "")
            {
                ProgramState.KillSwitch = false;
                KillSwitch.IsChecked = false;
                // The kill switch state is mirrored into the main window's menu item, so
                // ProgramState.CurrentMainWindow must already be set when this control
                // initializes.
                ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = false;
            }
            else
            {
                ProgramState.KillSwitch = true;
                KillSwitch.IsChecked = true;
                ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = true;
                KillSwitch.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Auto switch address

            // The stored value is a combo index, and -1 means off. For example, "2" gives
            // ProgramState.AutoSwitchAddress = 2, selects item 2 in the combo, and checks and
            // enables the toggle. Any value other than "-1" or "" must parse as an integer.
            if (config.AppSettings.Settings["AutoSwitchAddress"].Value == "-1" ||
                config.AppSettings.Settings["AutoSwitchAddress"].Value == "")
            {
                ProgramState.AutoSwitchAddress = -1;
                AutoSwitchAddress.IsChecked = false;
            }
            else
            {
                ProgramState.AutoSwitchAddress = int.Parse(config.AppSettings.Settings["AutoSwitchAddress"].Value);
                AutoSwitchAddressCombo.IsEnabled = true;
                // The index is parsed a second time from the same key, so the combo and
                // ProgramState always receive the same number.
                AutoSwitchAddressCombo.SelectedIndex =
                    int.Parse(config.AppSettings.Settings["AutoSwitchAddress"].Value);
                AutoSwitchAddress.IsEnabled = true;
                AutoSwitchAddress.IsChecked = true;
                AutoSwitchAddress.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Auto switch server

            // The server auto-switch rows appear only when the subscription has a tariff plan with
            // IsDoubleVpnAvailable. In every other case, both panels are set to Hidden, which
            // keeps their layout space, and ProgramState.AutoSwitchServer is left unchanged.
            if (ApiComm.CurrentSubscriptionData.TariffPlan == null)
            {
                AutoSwitchServerPanel.Visibility = Visibility.Hidden;
                AutoSwitchServerComboPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
                {
                    // This uses the same -1/empty scheme as the address option. Here, the off
                    // branch also disables the combo explicitly.
                    if (config.AppSettings.Settings["AutoSwitchServer"].Value == "-1" ||
                        config.AppSettings.Settings["AutoSwitchServer"].Value == "")
                    {
                        ProgramState.AutoSwitchServer = -1;
                        AutoSwitchServer.IsChecked = false;
                        AutoSwitchServerCombo.IsEnabled = false;
                    }
                    else
                    {
                        ProgramState.AutoSwitchServer = int.Parse(config.AppSettings.Settings["AutoSwitchServer"].Value);
                        AutoSwitchServerCombo.IsEnabled = true;
                        AutoSwitchServerCombo.SelectedIndex =
                            int.Parse(config.AppSettings.Settings["AutoSwitchServer"].Value);
                        AutoSwitchServer.IsEnabled = true;
                        AutoSwitchServer.IsChecked = true;
                        AutoSwitchServer.Style = (Style) FindResource("AnimatedSwitchEnabled");
                    }
                }
                else
                {
                    AutoSwitchServerPanel.Visibility = Visibility.Hidden;
                    AutoSwitchServerComboPanel.Visibility = Visibility.Hidden;
                }
            }

            #endregion

            #region Enter sleep disable vpn

            if (config.AppSettings.Settings["EnterSleepDisableVpn"].Value == "False" ||
                config.AppSettings.Settings["EnterSleepDisableVpn"].Value == "")
            {
                ProgramState.EnterSleepDisableVpn = false;
                EnterSleepDisableVpn.IsChecked = false;
            }
            else
            {
                ProgramState.EnterSleepDisableVpn = true;
                EnterSleepDisableVpn.IsChecked = true;
                EnterSleepDisableVpn.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Disable sleep connected

            if (config.AppSettings.Settings["DisableSleepActiveVpn"].Value == "False" ||
                config.AppSettings.Settings["DisableSleepActiveVpn"].Value == "")
            {
                ProgramState.DisableSleepActiveVpn = false;
                DisableSleepActiveVpn.IsChecked = false;
            }
            else
            {
                ProgramState.DisableSleepActiveVpn = true;
                DisableSleepActiveVpn.IsChecked = true;
                DisableSleepActiveVpn.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Disable Ipv6
            
            if (config.AppSettings.Settings["DisableIpv6"].Value == "False" ||
                config.AppSettings.Settings["DisableIpv6"].Value == "")
            {
                ProgramState.DisableIpv6 = false;
                DisableIpv6.IsChecked = false;
            }
            else
            {
                ProgramState.DisableIpv6 = true;
                DisableIpv6.IsChecked = true;
                DisableIpv6.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Synchronize time zone

            if (config.AppSettings.Settings["SynchronizeTimeZone"].Value == "False" ||
                config.AppSettings.Settings["SynchronizeTimeZone"].Value == "")
            {
                ProgramState.SynchronizeTimeZone = false;
                SynchronizeTimeZone.IsChecked = false;
            }
            else
            {
                ProgramState.SynchronizeTimeZone = true;
                SynchronizeTimeZone.IsChecked = true;
                SynchronizeTimeZone.Style = (Style) FindResource("AnimatedSwitchEnabled");
                // GetTimeZone is called at load when sync is on. It is the same call the click
                // handler makes before SetTimeZone when the option is turned on.
                TimeZoneChange.GetTimeZone();
            }

            #endregion

            #region Use secure dns

            // As with CheckUpdatesOnStart, an empty value enables secure DNS; only "False"
            // disables it.
            if (config.AppSettings.Settings["UseSecureDns"].Value == "False")
            {
                ProgramState.UseSecureDns = false;
                UseSecureDns.IsChecked = false;
            }
            else
            {
                ProgramState.UseSecureDns = true;
                UseSecureDns.IsChecked = true;
                UseSecureDns.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region OvpnOverTcp

            if (config.AppSettings.Settings["OvpnOverTcp"].Value == "False" ||
                config.AppSettings.Settings["OvpnOverTcp"].Value == "")
            {
                ProgramState.OvpnOverTcp = false;
                OvpnOverTcp.IsChecked = false;
            }
            else
            {
                ProgramState.OvpnOverTcp = true;
                OvpnOverTcp.IsChecked = true;
                OvpnOverTcp.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion

            #region Add to windows startup

            if (config.AppSettings.Settings["AddToWindowsStartup"].Value == "False" ||
                config.AppSettings.Settings["AddToWindowsStartup"].Value == "")
            {
                ProgramState.AddToWindowsStartup = false;
                AddToWindowsStartup.IsChecked = false;
            }
            else
            {
                ProgramState.AddToWindowsStartup = true;
                AddToWindowsStartup.IsChecked = true;
                AddToWindowsStartup.Style = (Style) FindResource("AnimatedSwitchEnabled");
            }

            #endregion
            
            #region StealthVPN type
            // "1" and an empty value both select type 1. Every other value, such as "0" or "7",
            // falls to type 0. The combo index and ProgramState.StealthVpnType are set to the same
            // number.
            if (config.AppSettings.Settings["StealthVpnType"].Value == "1" ||
                config.AppSettings.Settings["StealthVpnType"].Value == "")
            {
                ProgramState.StealthVpnType = 1;
                StealthVpnTypeCombo.SelectedIndex = 1;
            }
            else
            {
                ProgramState.StealthVpnType = 0;
                StealthVpnTypeCombo.SelectedIndex = 0;
            }
            #endregion

            Program.Log("Settings area stopped initializing");
        }

        /// <summary>
        /// There are three paths. With no main area, it signs out directly. If the main area is
        /// Disconnected, it locks the UI and then signs out. In any other state, it first asks for
        /// OK/Cancel confirmation. The button is disabled while the handler decides and is
        /// re-enabled on every path before AppLogOut. AppLogOut reads LogOut.IsEnabled when it
        /// builds the login window, so that value is true there.
        /// </summary>
        private void LogOut_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Logout clicked");

            LogOut.IsEnabled = false;

            if (ProgramState.CurrentMainArea != null)
                if (ProgramState.CurrentMainArea.CurrentState != ProgramState.State.Disconnected)
                {
                    if (MessageBox.Show(Properties.Resources.LogOutWhenConnected, Properties.Resources.Warning,
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.None) ==
                        MessageBoxResult.OK)
                    {
                        LogOut.IsEnabled = true;
                        // The settings and main-window controls are locked before sign-out starts,
                        // so no further option changes can run during the asynchronous sign-out.
                        DisableEverything();

                        // Every open MainWindow gets LogOutDisconecting before the sign-out
                        // sequence runs.
                        foreach (var win in Application.Current.Windows.OfType<MainWindow>()) win.LogOutDisconecting();

                        AppLogOut();
                    }
                    else
                    {
                        // Cancel only restores the button; the connection and settings stay as
                        // they were.
                        LogOut.IsEnabled = true;
                    }
                }
                else
                {
                    LogOut.IsEnabled = true;
                    DisableEverything();
                    AppLogOut();
                }
            else
            {
                LogOut.IsEnabled = true;
                AppLogOut();
            }
        }


        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Feedback clicked");
            // The check looks for the window by the name "Feedback_Window". It then acts on
            // _currentFeedback, so it relies on the window found by that name being the one this
            // field holds.
            if (ProgramState.IsWindowOpen("Feedback_Window"))
            {
                Program.Log("Feedback window already exist. Focus");
                // The window is restored from a minimized state before focusing it.
                _currentFeedback.WindowState = WindowState.Normal;
                _currentFeedback.Focus();
            }
            else
            {
                _currentFeedback = new FeedbackWindow();
                _currentFeedback.Show();
            }
        }

        /// <summary>
        /// Signs out and swaps the main window for a login window. Because the method is async
        /// void, it runs synchronously until the API logout await, and its exceptions are not
        /// returned to the caller. System changes are undone first, each guarded by its own flag,
        /// so only applied changes are reversed. The order is: kill-switch filters, DNS block, WFP
        /// engine, time zone, and IPv6. Only after that are the connection entries, saved settings,
        /// API session and windows handled.
        /// </summary>
        private async void AppLogOut()
        {
            if (ProgramState.CurrentMainArea != null) Program.Log("Signing out sequence");

            // Kill-switch filters are removed only if the option is on. A failed unblock shows the
            // reload message, but sign-out still continues.
            if (ProgramState.KillSwitch)
            {
                #region WFP Unblock

                if (!Wfp.UnblockConnectionProcedure())
                    MessageBox.Show(Properties.Resources.MessageBoxWfpReloadApp,
                        Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);

                //these are needed only to unlock wfp when you exit while in killswitch mode
                Wfp.DeleteUnblockLanProcedure();

                #endregion
            }

            // DNS is unblocked only while Wfp reports it as not yet returned. This avoids a second
            // unblock when secure DNS was never applied or was already removed.
            if (!Wfp.IsDnsReturned)
            {
                Wfp.DnsUnblockProcedure();
            }
            // The engine is closed only after every filter-removal procedure above has run.
            if (Wfp.IsEngineInitialized)
            {
                Wfp.CloseWfpEngine();
            }

            if (!TimeZoneChange.IsTimezoneReturned)
                TimeZoneChange.ReturnTimeZone();

            if (!Ip.IsIpv6Returned)
                Ip.EnableIpv6();

            // RAS entries are deleted, settings are saved and the API logout runs only when a main
            // area exists. SaveSettings runs here, before the main window is closed further down.
            if (ProgramState.CurrentMainArea != null)
            {
                Program.Log("Deleting JALLALOR connection entries...");
                Program.Vpn.DeleteRasEntries();
                ProgramState.CurrentMainWindow.SaveSettings();

                // The await returns to the WPF UI thread through its synchronization context, so
                // the window operations after it stay on the UI thread.
                await ApiComm.ClientLogOutAsync(0);
            }

            Program.JallaLorApiConnectionParams.Dispose();

            // The log builder's handler is detached and the session flag is reset before the login
            // window is created, so the closing session stops feeding the log builder.
            Program.LogLineAdded -= LogBuilder.LogLineAdded;
            LogBuilder.IsNewLogSession = true;
            // The login window is created while the main window is still open and is shown only
            // after the old window is closed and the static state is cleared.
            var login = new LoginWindow(LogOut.IsEnabled);

            //Close notification icon
            ProgramState.CurrentMainWindow.TaskbarIcon.Visibility = Visibility.Collapsed;

            // The flag is set before Close, so it is already true when the main window's close
            // logic runs.
            ProgramState.CurrentMainWindow.IsLoginOpening = true;
            ProgramState.CurrentMainWindow.Close();
            ClearStaticVariables();
            // The login window becomes Application.Current.MainWindow before it is shown,
            // replacing the window that was just closed.
            Application.Current.MainWindow = login;
            login.Show();
        }

        /// <summary>
        /// Drops the references to the current UI areas and empties the shared server, outlet and
        /// subscription collections. The lists are cleared in place rather than replaced, so any
        /// other holder of the same list also sees it empty. Subscriptions and SubscriptionsList
        /// are cleared only when they are not null.
        /// </summary>
        private void ClearStaticVariables()
        {
            ProgramState.CurrentMainArea = null;
            ProgramState.CurrentPersonalArea = null;
            ProgramState.CurrentSettingsArea = null;
            ProgramState.CurrentPortForwardingArea = null;
            ServerHandler.ServersList.Clear();
            OutletHandler.OutletsList.Clear();
            ServerHandler.IncomingServerDataList.Clear();
            ServerHandler.OutgoingServerDataList.Clear();
            if (ApiComm.Subscriptions != null)
                ApiComm.Subscriptions.Clear();
            if (ApiComm.SubscriptionsList != null)
                ApiComm.SubscriptionsList.Clear();
        }

        private void ReconnectAutomatically_Click(object sender, RoutedEventArgs e)
        {
            // Only IsChecked == true counts as on; a null (indeterminate) state is treated as off.
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.ReconnectAutomatically = true;
            else
                ProgramState.ReconnectAutomatically = false;

            // The change is logged only while connected. This and the other click handlers read
            // ProgramState.CurrentMainArea without a null check, so a main area must exist
            // whenever these options can be clicked.
            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.ReconnectAutomatically
                    ? "Reconnect automatically: enabled"
                    : "Reconnect automatically: disabled");
        }

        private void ConnectOnStart_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.ConnectOnStart = true;
            else
                ProgramState.ConnectOnStart = false;

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.ConnectOnStart
                    ? "Connect on start: enabled"
                    : "Connect on start: disabled");
        }

        private void MinimizeOnStart_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.MinimizeOnStart = true;
            else
                ProgramState.MinimizeOnStart = false;

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.MinimizeOnStart
                    ? "Minimize on start: enabled"
                    : "Minimize on start: disabled");
        }

        private void CheckUpdatesOnStart_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.CheckUpdatesOnStart = true;
            else
                ProgramState.CheckUpdatesOnStart = false;

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.CheckUpdatesOnStart
                    ? "Check updates on start: enabled"
                    : "Check updates on start: disabled");
        }

        /// <summary>
        /// Turning the kill switch on requires a resolved ApiComm.ApiAltAddress; otherwise it shows
        /// an error and resets the toggle, the menu item and the flag. While connected, an
        /// exception for the current incoming server's external IP on the internet interface is
        /// added before the general block is applied. If blocking fails, it tries to remove the
        /// block. The message depends on that result: the reload message if the removal also
        /// failed, the block-error message if it succeeded. After that, all three states revert to
        /// off.
        /// </summary>
        private void KillSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
            {
                ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = true;
                if (ApiComm.ApiAltAddress != null)
                {
                    ProgramState.KillSwitch = true;

                    #region Wfp

                    if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                        if (
                            !Wfp.UnblockConnectionToServerProcedure(
                                ApiComm.CurrentSubscriptionData
                                    .Servers[ServerHandler.IncomingIndex].ExternalIp,
                                VpnState.InternetInterfaceIndex))
                            MessageBox.Show(Properties.Resources.MessageBoxWfpErrorUnblockToServer,
                                Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);

                    // The return value of CheckConnection is not used here. It runs before
                    // BlockConnectionProcedure reads VpnState.InternetInterfaceIndex.
                    VpnState.CheckConnection(false);
                    if (Wfp.BlockConnectionProcedure(VpnState.InternetInterfaceIndex))
                    {
                        // The LAN exception is added only after the general block succeeded.
                        Wfp.UnblockLanProcedure();
                        Program.Log("Connection successfully blocked");
                    }
                    else
                    {
                        MessageBox.Show(!Wfp.UnblockConnectionProcedure()
                            ? Properties.Resources.MessageBoxWfpReloadApp
                            : Properties.Resources.MessageBoxWfpBlockError, Properties.Resources.Error, MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        KillSwitch.IsChecked = false;
                        ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = false;
                        ProgramState.KillSwitch = false;
                    }

                    #endregion
                }
                else
                {
                    MessageBox.Show(Properties.Resources.MessageBoxUnableToGetApiAddressByName, Properties.Resources.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    KillSwitch.IsChecked = false;
                    ProgramState.KillSwitch = false;
                    ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = false;
                }
            }
            else
            {
                // Turning the kill switch off clears the menu item and the flag first. It removes
                // the server exception only while connected and then removes the general block.
                ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = false;
                ProgramState.KillSwitch = false;
                #region WFP

                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    Wfp.DeleteUnblockConnectionToServerProcedure();
                // If the block cannot be removed, the toggle, flag and menu item return to on,
                // because the filters are still in place. The LAN exception is deleted in either
                // case.
                if (!Wfp.UnblockConnectionProcedure())
                {
                    MessageBox.Show(Properties.Resources.MessageBoxWfpReloadApp, Properties.Resources.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    KillSwitch.IsChecked = true;
                    ProgramState.KillSwitch = true;
                    ProgramState.CurrentMainWindow.KillswitchMenu.IsChecked = true;
                }

                //these are needed only to unlock wfp when you exit while in killswitch mode
                Wfp.DeleteUnblockLanProcedure();

                #endregion
            }

            // The log reflects the final value after any revert above.
            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.KillSwitch ? "Killswitch: enabled" : "Killswitch: disabled");
        }

        /// <summary>
        /// Turning this on stores the combo's current index as the active setting and starts
        /// OutletHandler.OutletManager, but only if CheckConnection(false) reports a connection. If
        /// the combo has no selection, its SelectedIndex is -1, which the rest of this class reads
        /// as off even though the toggle is checked. Turning it off stores -1 and disables the
        /// combo.
        /// </summary>
        private void AutoSwitchAddress_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Auto switch address clicked");

            if (((ToggleButton) sender).IsChecked == true)
            {
                Program.Log("Auto switch address switched to enable");
                ProgramState.AutoSwitchAddress = AutoSwitchAddressCombo.SelectedIndex;
                AutoSwitchAddressCombo.IsEnabled = true;
                Program.Log("Auto switch address. Check connection");
                if (VpnState.CheckConnection(false))
                {
                    Program.Log("Auto switch address. Connected. Start outlet manager");
                    OutletHandler.OutletManager();
                }
            }
            else
            {
                Program.Log("Auto switch address switched to disable");
                ProgramState.AutoSwitchAddress = -1;
                AutoSwitchAddressCombo.IsEnabled = false;
            }

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.AutoSwitchAddress != -1
                    ? "Auto switch address: enabled"
                    : "Auto switch address: disabled");
        }

        /// <summary>
        /// This mirrors AutoSwitchAddress_Click for the outgoing server. It stores the combo index,
        /// and -1 means off. When CheckConnection(false) reports a connection, it starts
        /// ServerHandler.OutgoingServerManager.
        /// </summary>
        private void AutoSwitchServer_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Auto switch server clicked");

            if (((ToggleButton) sender).IsChecked == true)
            {
                Program.Log("Auto switch server switched to enable");
                ProgramState.AutoSwitchServer = AutoSwitchServerCombo.SelectedIndex;
                AutoSwitchServerCombo.IsEnabled = true;
                Program.Log("Auto switch server. Check connection");
                if (VpnState.CheckConnection(false))
                {
                    Program.Log("Auto switch server. Connected. Start outgoing server manager");
                    ServerHandler.OutgoingServerManager();
                }
            }
            else
            {
                Program.Log("Auto switch server switched to disable");
                ProgramState.AutoSwitchServer = -1;
                AutoSwitchServerCombo.IsEnabled = false;
            }

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.AutoSwitchServer != -1
                    ? "Auto switch server: enabled"
                    : "Auto switch server: disabled");
        }

        /// <summary>
        /// The combo index is copied into ProgramState only after app startup. While
        /// App.IsAppStartup is true, this handler only logs, so values set during loading are not
        /// written back.
        /// </summary>
        private void AutoSwitchAddressCombo_SelectionChanged(object sender, EventArgs e)
        {
            Program.Log("Auto switch address selection changed");
            if (!App.IsAppStartup)
                ProgramState.AutoSwitchAddress = AutoSwitchAddressCombo.SelectedIndex;
        }

        /// <summary>
        /// Same startup guard as the address combo. After startup, any selection change immediately
        /// becomes the stored server index.
        /// </summary>
        private void AutoSwitchServerCombo_SelectionChanged(object sender, EventArgs e)
        {
            Program.Log("Auto switch server selection changed");
            if (!App.IsAppStartup)
                ProgramState.AutoSwitchServer = AutoSwitchServerCombo.SelectedIndex;
        }

        private void EnterSleepDisableVpn_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.EnterSleepDisableVpn = true;
            else
                ProgramState.EnterSleepDisableVpn = false;

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.EnterSleepDisableVpn
                    ? "Disable VPN when entering sleep mode: enabled"
                    : "Disable VPN when entering sleep mode: disabled");
        }

        /// <summary>
        /// The sleep setting takes effect at once only while connected. If SleepModeHandler reports
        /// failure, the toggle and flag return to their previous value. For example, a failed
        /// disable leaves the option off and shows the matching error.
        /// </summary>
        private void DisableSleepActiveVpn_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Disable sleep mode option clicked");

            if (((ToggleButton) sender).IsChecked == true)
            {
                ProgramState.DisableSleepActiveVpn = true;
                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    if (!SleepModeHandler.DisableSleepMode())
                    {
                        MessageBox.Show(Properties.Resources.MessageBoxErrorDisablingSleepMode,
                            Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);

                        DisableSleepActiveVpn.IsChecked = false;
                        ProgramState.DisableSleepActiveVpn = false;
                    }
            }
            else
            {
                ProgramState.DisableSleepActiveVpn = false;
                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    if (!SleepModeHandler.EnableSleepMode())
                    {
                        MessageBox.Show(Properties.Resources.MessageBoxErrorEnablingSleepMode,
                            Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);

                        DisableSleepActiveVpn.IsChecked = true;
                        ProgramState.DisableSleepActiveVpn = true;
                    }
            }

            // The log line reads the flag after any revert, so it records the state that actually
            // applies.
            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.DisableSleepActiveVpn
                    ? "Disable sleep mode when VPN is active: enabled"
                    : "Disable sleep mode when VPN is active: disabled");
        }

        /// <summary>
        /// IPv6 is disabled or re-enabled right away only while connected. The result of the Ip
        /// calls is not checked, so the flag always follows the toggle.
        /// </summary>
        private void DisableIpv6_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
            {
                ProgramState.DisableIpv6 = true;
                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    Ip.DisableIpv6();
            }
            else
            {
                ProgramState.DisableIpv6 = false;
                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    Ip.EnableIpv6();
            }

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.DisableIpv6 ? "Disable IPv6: enabled" : "Disable IPv6: disabled");
        }

        /// <summary>
        /// Turning this on first calls GetTimeZone. While connected, it then applies the Timezone
        /// of the server found by ApiComm.GetById, using the entry at ServerHandler.OutgoingIndex
        /// in ServersList. Turning it off restores the time zone whenever it has not yet been
        /// returned, whether or not a connection is up.
        /// </summary>
        private void SynchronizeTimeZone_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
            {
                ProgramState.SynchronizeTimeZone = true;
                TimeZoneChange.GetTimeZone();

                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                    TimeZoneChange.SetTimeZone(ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers,
                        ServerHandler.ServersList[ServerHandler.OutgoingIndex]).Timezone);
            }
            else
            {
                ProgramState.SynchronizeTimeZone = false;
                if (!TimeZoneChange.IsTimezoneReturned)
                    TimeZoneChange.ReturnTimeZone();
            }

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.SynchronizeTimeZone
                    ? "Synchronize time zone: enabled"
                    : "Synchronize time zone: disabled");
        }

        /// <summary>
        /// Turning this on applies the DNS block on the VPN interface only while connected, when
        /// the VPN type index is neither 2 nor 3, and when DNS is currently unblocked
        /// (IsDnsReturned). If the block fails, it tries to remove it. The message is the fatal one
        /// when that removal also fails, and the regular one otherwise. Turning it off unblocks
        /// whenever DNS is currently blocked, whether or not a connection is up.
        /// </summary>
        private void UseSecureDns_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
            {
                ProgramState.UseSecureDns = true;

                if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected &&
                    ProgramState.CurrentMainArea.VPNType.SelectedIndex != 2 &&
                    ProgramState.CurrentMainArea.VPNType.SelectedIndex != 3)
                    if (Wfp.IsDnsReturned && !Wfp.DnsBlockProcedure(VpnState.CurrentVpnInterfaceIndex))
                        MessageBox.Show(!Wfp.DnsUnblockProcedure()
                                ? Properties.Resources.MessageBoxWfpDnsBlockFatalError
                                : Properties.Resources.MessageBoxWfpDnsBlockError, Properties.Resources.Error, MessageBoxButton.OK,
                            MessageBoxImage.Error);
            }
            else
            {
                ProgramState.UseSecureDns = false;
                if (!Wfp.IsDnsReturned && !Wfp.DnsUnblockProcedure())
                    MessageBox.Show(Properties.Resources.MessageBoxWfpDnsBlockFatalError,
                        Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.UseSecureDns ? "Use Secure DNS: enabled" : "Use Secure DNS: disabled");
        }

        /// <summary>
        /// Only the flag changes here; nothing is applied to the current connection.
        /// </summary>
        private void OvpnOverTcp_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                ProgramState.OvpnOverTcp = true;
            else
                ProgramState.OvpnOverTcp = false;

            if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
                Program.Log(ProgramState.OvpnOverTcp
                    ? "Force OpenVPN over TCP: enabled"
                    : "Force OpenVPN over TCP: disabled");
        }

        /// <summary>
        /// The button stays disabled until the message box closes, because MessageBox.Show blocks
        /// before the button is re-enabled. Success is decided by a case-sensitive search for
        /// "Successfully" in the text returned by Cmd.FlushDns; any other output counts as a
        /// failure.
        /// </summary>
        private void FlushDns_Click(object sender, RoutedEventArgs e)
        {
            FlushDns.IsEnabled = false;
            if (Cmd.FlushDns().Contains("Successfully"))
            {
                Program.Log("Dns successfully flushed");
                MessageBox.Show(Properties.Resources.MessageBoxSuccessFlush, Properties.Resources.Information, MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                Program.Log("Dns flush error");
                MessageBox.Show(Properties.Resources.MessageBoxErrorFlush, Properties.Resources.Error, MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            FlushDns.IsEnabled = true;
        }

        /// <summary>
        /// Turning this on registers a scheduled task under the app's name in the root folder of
        /// the local Task Scheduler. The task has boot and logon triggers, each delayed by 5
        /// seconds, and runs the executable at ProgramState.ProgramPath with the highest run level.
        /// Turning it off deletes that task. On either path, ProgramState changes only after the
        /// scheduler call succeeds. Any exception is logged and puts the toggle and flag back to
        /// their previous value.
        /// </summary>
        private void AddToWindowsStartup_Click(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton) sender).IsChecked == true)
                try
                {
                    using (var ts = new TaskService())
                    {
                        // Create a new task definition and assign properties
                        var td = ts.NewTask();
                        td.RegistrationInfo.Description = "Run JallaLor on boot";

                        // Create triggers that fire the task on boot and on logon
                        var bootTrigger = new BootTrigger();
                        bootTrigger.Delay = TimeSpan.FromSeconds(5);
                        td.Triggers.Add(bootTrigger);

                        var logonTrigger = new LogonTrigger();
                        logonTrigger.Delay = TimeSpan.FromSeconds(5);
                        td.Triggers.Add(logonTrigger);

                        // Create an action that will launch the app whenever a trigger fires
                        td.Actions.Add(new ExecAction(ProgramState.ProgramPath + "\\JallaLor.exe", null,
                            null));

                        // Execute task with highest privileges
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                        // Register the task in the root folder
                        ts.RootFolder.RegisterTaskDefinition(@"JallaLor", td);

                        Program.Log("Successfully added app to windows startup");
                        ProgramState.AddToWindowsStartup = true;
                    }
                }
                catch (Exception exception)
                {
                    Program.Log("Couldn't add app to windows startup", exception);
                    ProgramState.AddToWindowsStartup = false;
                    AddToWindowsStartup.IsChecked = false;
                }
            else
                try
                {
                    // Get the service on the local machine
                    using (var ts = new TaskService())
                    {
                        ts.RootFolder.DeleteTask("JallaLor");
                    }

                    Program.Log("Successfully deleted app from windows startup");
                    ProgramState.AddToWindowsStartup = false;
                }
                catch (Exception exception)
                {
                    Program.Log("Couldn't delete app from windows startup", exception);
                    ProgramState.AddToWindowsStartup = true;
                    AddToWindowsStartup.IsChecked = true;
                }
        }
        
        /// <summary>
        /// The selected index is stored as the type without any range check. Index 0 is logged as
        /// SSL and index 1 as SSH. Any other value, including -1 for an empty selection, is stored
        /// but not logged.
        /// </summary>
        private void StealthVpnTypeCombo_SelectionChanged(object sender, EventArgs e)
        {
            ProgramState.StealthVpnType = StealthVpnTypeCombo.SelectedIndex;
            switch (StealthVpnTypeCombo.SelectedIndex)
            {
                case 0: 
                    Program.Log("StealthVPN type changed. Current type SSL");
                    break;
                case 1: 
                    Program.Log("StealthVPN type changed. Current type SSH");
                    break;
                default: break;
            }
        }
        
        /// <summary>
        /// Writes one line per option from ProgramState rather than from the controls, and it does
        /// so unconditionally, unlike the click handlers that log only while connected.
        /// StealthVpnType is not included.
        /// </summary>
        public void LogCurrentSettings()
        {
            Program.Log(ProgramState.ReconnectAutomatically
                ? "Reconnect automatically: enabled"
                : "Reconnect automatically: disabled");
            Program.Log(ProgramState.ConnectOnStart ? "Connect on start: enabled" : "Connect on start: disabled");
            Program.Log(ProgramState.MinimizeOnStart
                ? "Minimize on start: enabled"
                : "Minimize on start: disabled");
            Program.Log(ProgramState.CheckUpdatesOnStart
                ? "Check updates on start: enabled"
                : "Check updates on start: disabled");
            Program.Log(ProgramState.KillSwitch ? "Killswitch: enabled" : "Killswitch: disabled");
            Program.Log(ProgramState.AutoSwitchAddress != -1
                ? "Auto switch address: enabled"
                : "Auto switch address: disabled");
            Program.Log(ProgramState.AutoSwitchServer != -1
                ? "Auto switch server: enabled"
                : "Auto switch server: disabled");
            Program.Log(ProgramState.EnterSleepDisableVpn
                ? "Disable VPN when entering sleep mode: enabled"
                : "Disable VPN when entering sleep mode: disabled");
            Program.Log(ProgramState.DisableSleepActiveVpn
                ? "Disable sleep mode when VPN is active: enabled"
                : "Disable sleep mode when VPN is active: disabled");
            Program.Log(ProgramState.DisableIpv6 ? "Disable IPv6: enabled" : "Disable IPv6: disabled");
            Program.Log(ProgramState.SynchronizeTimeZone
                ? "Synchronize time zone: enabled"
                : "Synchronize time zone: disabled");
            Program.Log(ProgramState.UseSecureDns ? "Use Secure DNS: enabled" : "Use Secure DNS: disabled");
            Program.Log(ProgramState.OvpnOverTcp
                ? "Force OpenVPN over TCP: enabled"
                : "Force OpenVPN over TCP: disabled");
            Program.Log(ProgramState.AddToWindowsStartup
                ? "Add to windows startup: enabled"
                : "Add to windows startup: disabled");
        }

        /// <summary>
        /// Disables every option control in this panel, plus the main window's Vpn, UserProfile and
        /// Settings items, and hides the tray icon. LogOut is not disabled here, and nothing in
        /// this class enables these controls again. It is called only on the sign-out paths just
        /// before AppLogOut.
        /// </summary>
        private void DisableEverything()
        {
            ReconnectAutomatically.IsEnabled = false;
            ConnectOnStart.IsEnabled = false;
            MinimizeOnStart.IsEnabled = false;
            CheckUpdatesOnStart.IsEnabled = false;
            KillSwitch.IsEnabled = false;
            EnterSleepDisableVpn.IsEnabled = false;
            DisableSleepActiveVpn.IsEnabled = false;
            AddToWindowsStartup.IsEnabled = false;
            StealthVpnTypeCombo.IsEnabled = false;
            Feedback.IsEnabled = false;
            AditionalSettings.IsEnabled = false;
            GeneralSettings.IsEnabled = false;
            DisableIpv6.IsEnabled = false;
            SynchronizeTimeZone.IsEnabled = false;
            UseSecureDns.IsEnabled = false;
            OvpnOverTcp.IsEnabled = false;
            AutoSwitchAddress.IsEnabled = false;
            AutoSwitchAddressCombo.IsEnabled = false;
            AutoSwitchServer.IsEnabled = false;
            AutoSwitchServerCombo.IsEnabled = false;
            FlushDns.IsEnabled = false;
            PortForwardingButton.IsEnabled = false;
            ProgramState.CurrentMainWindow.Vpn.IsEnabled = false;
            ProgramState.CurrentMainWindow.UserProfile.IsEnabled = false;
            ProgramState.CurrentMainWindow.Settings.IsEnabled = false;
            ProgramState.CurrentMainWindow.TaskbarIcon.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each help popup opens on mouse down over its icon and closes on mouse leave; the
        /// handlers below follow the same pairing for the other popups.
        /// </summary>
        private void TooltipDisableIPv6_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DisableIPv6Tooltip.IsOpen = true;
        }

        private void TooltipSystemTimeSync_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SystemTimeSyncTooltip.IsOpen = true;
        }

        private void TooltipSecureDNS_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SecureDNSTooltip.IsOpen = true;
        }

        private void TooltipDisableIPv6_MouseLeave(object sender, MouseEventArgs e)
        {
            DisableIPv6Tooltip.IsOpen = false;
        }

        private void TooltipSystemTimeSync_MouseLeave(object sender, MouseEventArgs e)
        {
            SystemTimeSyncTooltip.IsOpen = false;
        }

        private void TooltipSecureDNS_MouseLeave(object sender, MouseEventArgs e)
        {
            SecureDNSTooltip.IsOpen = false;
        }

        /// <summary>
        /// The kill switch popup follows the same open-on-press, close-on-leave pairing as the
        /// other help popups.
        /// </summary>
        private void KillSwitchTooltip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            KillSwitchTooltip.IsOpen = true;
        }

        private void KillSwitchTooltip_MouseLeave(object sender, MouseEventArgs e)
        {
            KillSwitchTooltip.IsOpen = false;
        }

        /// <summary>
        /// Opens port forwarding only after four checks in order: the user has an active
        /// subscription, the tariff plan allows port forwarding, a VPN connection is up, and the
        /// main menu is not disabled. Each failed check shows its own message box and leaves the
        /// current view unchanged. On success, the main window's content is replaced with the
        /// existing ProgramState.CurrentPortForwardingArea instance rather than a new one.
        /// </summary>
        private void PortForwardingButtonText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Program.Log("Port forwarding button click");
            if (!ProgramState.CurrentPersonalArea.IsNoActiveSubscriptions)
            {
                if (ApiComm.CurrentSubscriptionData.TariffPlan.IsPortForwardingAvailable)
                {
                    // Not being connected returns early, after the warning, without reaching the
                    // menu check.
                    if (ProgramState.CurrentMainArea.CurrentState != ProgramState.State.Connected)
                    {
                        MessageBox.Show(Properties.Resources.MessageBoxConnectFirst,
                            Properties.Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                        return;
                    }

                    // While MainWindow.IsMenuDisabled is set, the view does not switch; the user
                    // is told to wait instead.
                    if (!MainWindow.IsMenuDisabled)
                    {
                        ProgramState.CurrentMainWindow.ContentControl.Content =
                            ProgramState.CurrentPortForwardingArea;
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.MessageBoxRefreshingWait,
                            Properties.Resources.Information, MessageBoxButton.OK,
                            MessageBoxImage.Information, MessageBoxResult.None);
                    }
                }
                    
                    else
                {
                    MessageBox.Show(Properties.Resources.MessageBoxPortForwardingNotAvailable,
                        Properties.Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.MessageBoxNoActiveSubscriptions,
                    Properties.Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }
    }
}
