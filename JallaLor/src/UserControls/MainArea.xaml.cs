/*
 * The main window's control panel. It lets the user pick the VPN protocol, the incoming server,
 * the outgoing server and the outlet, and it copies those choices into the tray menus and tooltip
 * on the main window. SubscriptionChanged takes the subscription data from ApiComm and passes it
 * through ShowIncomingServers, ShowOutgoingServers and ShowOutlets. These fill the ServerHandler
 * and OutletHandler index maps and the combo boxes. The selection handlers then move the tray
 * highlights held in ProgramState.Previous*Menu and send outlet changes back through
 * ApiComm.SubscriptionUpdate while a tunnel is active. The State* methods set CurrentState, enable
 * or disable controls and apply the connection options. The *Invoke wrappers run these on the
 * dispatcher thread. Power events disconnect before sleep and reconnect on resume.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Renci.SshNet;
using JallaLor.Core.Domain;
using JallaLor.Properties;
using Hardcodet.Wpf.TaskbarNotification;
using JallaLor.Logic;

namespace JallaLor.UserControls;

public partial class MainArea : UserControl
{
    /// <summary>
    /// Assigned in the constructor, so it refers to the most recently constructed MainArea.
    /// </summary>
    internal static MainArea CurrentMainArea;

    /// <summary>
    /// True from the Initialized handler until the first geolocation pass records the starting
    /// address. While it is true, VPNType_SelectionChanged leaves the tooltip alone and
    /// ShowClientGeolocationData takes the branch that stores the start address.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Set when Suspend handling drops the connection and cleared on every Resume.
    /// </summary>
    public bool IsEnteringSleepMode;

    /// <summary>
    /// Address recorded by the first geolocation pass. Later passes compare freshly loaded
    /// coordinates against it to tell whether the public address has changed.
    /// </summary>
    private string _previousIp;
    /// <summary>
    /// When ShowClientGeolocationData receives a currentTry equal to this value, it skips the
    /// address-comparison block.
    /// </summary>
    private const int IpChangeTries = 10;

    /// <summary>
    /// True while ShowOutlets rebuilds the outlet list. Clearing and reselecting OutletChoose
    /// raises OutletChoose_SelectionChanged, and this flag makes that handler skip repainting and
    /// the subscription update for changes it did not come from the user.
    /// </summary>
    private bool _isChangingFromShowOutlets;
    /// <summary>
    /// True only while SubscriptionChanged runs. It makes ShowIncomingServers and
    /// ShowOutgoingServers rebuild the tray outlet submenus, and it makes ShowOutlets skip
    /// BrushOutlet.
    /// </summary>
    private bool _isSubscriptionChanged;

    /// <summary>
    /// State captured when Suspend disconnects the VPN. Resume compares it with MainMenu to decide
    /// whether to reconnect, then resets it to MainMenu.
    /// </summary>
    private ProgramState.State _stateBeforeSleep;

    /// <summary>
    /// Last outgoing and outlet selections that a successful SubscriptionUpdate confirmed. When an
    /// update fails, both selection handlers write these back into the combos.
    /// </summary>
    public int OutgoingSelectedIndex;
    public int OutletSelectedIndex;

    /// <summary>
    /// The State enum is compared by order, for example CurrentState &gt; MainMenu in the power
    /// handler. Writes happen directly on the UI thread or through CurrentStateInvoke.
    /// </summary>
    public ProgramState.State CurrentState;

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the caller blocks until the UI thread has applied the
    /// index. Changing the index raises OutletChoose_SelectionChanged on that thread.
    /// </summary>
    internal void SetOutletInvoke(int index)
    {
        this.Dispatcher.Invoke((Action) (() => OutletChoose.SelectedIndex = index));
    }

    internal void SetOutgoingServerInvoke(int index)
    {
        this.Dispatcher.Invoke((Action) (() => OutgoingCombo.SelectedIndex = index));
    }

    /// <summary>
    /// The captured local is written inside the delegate. Because Invoke waits for the delegate to
    /// finish, the value is in place by the time it is returned.
    /// </summary>
    internal object GetOutgoingServerValueInvoke(int index)
    {
        object outgoingServerValue = null;
        this.Dispatcher.Invoke((Action) (() => outgoingServerValue = OutgoingCombo.Items.GetItemAt(index)));
        return outgoingServerValue;
    }

    /// <summary>
    /// Reads happen on the calling thread, while writes are marshalled to the UI thread so that
    /// they are ordered with the other dispatcher work.
    /// </summary>
    internal ProgramState.State CurrentStateInvoke
    {
        get => CurrentState;
        set => this.Dispatcher.Invoke((Action) (() => CurrentState = value));
    }

    /// <summary>
    /// Writes the same text to three targets: the label, the tray tooltip and the tray menu header.
    /// Every address update in this class follows the same pattern.
    /// </summary>
    internal void SetIpOnStart()
    {
        this.Dispatcher.Invoke((Action) delegate
        {
            CurrentIP.Text = Properties.Resources.CurrentIp + " " + Ip.IpOnStart;
            ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
            ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
        });
    }

    /// <summary>
    /// Reads the protocol index on the UI thread. A WPF Selector reports -1 when nothing is
    /// selected.
    /// </summary>
    internal int GetCurrentVpnTypeInvoke()
    {
        int currentVpnTypeValue = 0;
        this.Dispatcher.Invoke((Action) (() => currentVpnTypeValue = VPNType.SelectedIndex));
        return currentVpnTypeValue;
    }

    /// <summary>
    /// The Initialized handler is attached before InitializeComponent, so it is registered before
    /// XAML loading completes. PowerModeChanged is a static event, so its subscription keeps this
    /// instance referenced for the life of the process.
    /// </summary>
    public MainArea()
    {
        Wfp.OpenWfpEngine();
        CurrentMainArea = this;
        Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        Initialized += MainArea_Initialized;
        InitializeComponent();
    }

    /// <summary>
    /// On Suspend, an active session is torn down and the UI drops to MainMenu. On Resume, the
    /// Connect button can be pressed programmatically. As an async void handler, it returns to
    /// SystemEvents at the first await.
    /// </summary>
    private async void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        Program.Log("Current power mode: " + e.Mode);
        switch (e.Mode)
        {
            case Microsoft.Win32.PowerModes.Suspend:
                // Acts only when past MainMenu and when sleep-disconnect is enabled or automatic
                // reconnect is off. For example, with EnterSleepDisableVpn false and
                // ReconnectAutomatically true, the block is skipped and the connection is left
                // alone.
                if (CurrentState > ProgramState.State.MainMenu &&
                    (ProgramState.EnterSleepDisableVpn || !ProgramState.ReconnectAutomatically))
                {
                    IsEnteringSleepMode = true;
                    _stateBeforeSleep = CurrentState;
                    Program.Log("State before sleep: " + _stateBeforeSleep);
                    // A live PPP session is disconnected and awaited. A PPP object that exists but
                    // is not connected is simply dropped.
                    if (Ppp.ActiveConnection != null)
                    {
                        if (Ppp.ActiveConnection.IsConnected)
                            await Ppp.VpnDisconnect();
                        else
                            Ppp.ActiveConnection = null;
                    }

                    // The OpenVPN flag is cleared first. The process is stopped only if one exists
                    // and has not already exited.
                    Ovpn.IsOvpnActive = false;
                    if (Ovpn.VpnProcess != null && !Ovpn.VpnProcess.HasExited) Ovpn.DisableOvpn();
                    // Refreshes the shown address and then resets all controls through
                    // StateMainMenu. StateMainMenu also sets CurrentState to MainMenu, which is
                    // the value the Resume branch checks.
                    ShowClientGeolocationData(0);
                    StateMainMenu();
                    Program.Log("Entering sleep mode... VPN has been disconnected");
                }

                break;
            case Microsoft.Win32.PowerModes.Resume:
                IsEnteringSleepMode = false;
                // Reconnects only when sleep-disconnect is off, the UI is now at MainMenu and the
                // saved state was not MainMenu. For example, Connected with ReconnectAutomatically
                // false: Suspend saves Connected and drops to MainMenu, then Resume raises
                // ClickEvent, which runs Connect_Click.
                if (!ProgramState.EnterSleepDisableVpn && CurrentState == ProgramState.State.MainMenu &&
                    _stateBeforeSleep != ProgramState.State.MainMenu)
                    ConnectButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Resetting here keeps a later Resume from reconnecting a second time.
                _stateBeforeSleep = ProgramState.State.MainMenu;
                break;
        }
    }

    /// <summary>
    /// Restores the last protocol from the executable's appSettings, then loads stealth ports and
    /// the alternate API address. It ends with the first geolocation pass, which runs while
    /// _isInitializing is still true.
    /// </summary>
    private async void MainArea_Initialized(object sender, EventArgs e)
    {
        Program.Log("Main area start initializing");
        _isInitializing = true;
        Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Only the values "0", "1" and "4" are used as indexes. Any other value, including "2" or
        // "3", selects index 2. For example, "3" gives 2.
        if (configuration.AppSettings.Settings["LastProtocol"].Value == "0" ||
            configuration.AppSettings.Settings["LastProtocol"].Value == "1" ||
            configuration.AppSettings.Settings["LastProtocol"].Value == "4")
            VPNType.SelectedIndex = int.Parse(configuration.AppSettings.Settings["LastProtocol"].Value);
        else
            VPNType.SelectedIndex = 2;

        // The stealth ports are awaited before the alternate address check. The alternate address
        // is fetched only when it is still null.
        await ApiComm.LoadStealthPortsAsync();
        if (ApiComm.ApiAltAddress == null)
            ApiComm.GetApiAltAddress();

        // Because _isInitializing is true, this pass records the starting address and then clears
        // the flag.
        ShowClientGeolocationData(0);
        Program.Log("Main area stopped initializing");
    }

    /// <summary>
    /// Rebuilds the incoming combo rows and the tray incoming-server items in one loop, so that
    /// combo index i and tray item i describe the same server. Each tray item's Tag holds that
    /// index. It then chooses the selected server and translates it into
    /// ServerHandler.IncomingIndex.
    /// </summary>
    private void ShowIncomingServers()
    {
        int serverIndex = 0;
        int selectedIndex = 0;
        BrushConverter brushConverter = new BrushConverter();
        ServerHandler.ServersList.Clear();
        ServerHandler.IncomingServerDataList.Clear();
        ProgramState.CurrentMainWindow.IncomingServerMenu.Items.Clear();
        IncomingCombo.ItemsSource = null;
        // With double VPN, the incoming list is InputServers. Otherwise it is the full Servers
        // list, which is also what the outgoing side uses.
        IList<Server> servers = ApiComm.CurrentSubscriptionData.Servers;
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
            servers = ApiComm.CurrentSubscriptionData.InputServers;
        foreach (Server server in servers)
        {
            ApiComm.DisplayWrapper<Server> displayWrapper = new ApiComm.DisplayWrapper<Server>(server, Program.GetCurrentLanguageString(server.Name));
            string imagePath = "/JallaLor;component/Images/Flags/" + server.Country + ".png";
            // Keeps only the first dot-separated label of the host. For example, a host of the
            // form a.b.c is shown as "a —".
            string host = server.Host.Split('.')[0];
            ServerHandler.IncomingServerDataList.Add(new ServerHandler.ServerData()
            {
                Country = imagePath,
                Host = host + " —",
                Name = displayWrapper.ToString(),
                IsEnabled = server.IsActive
            });
            MenuItem menuItem = new MenuItem()
            {
                HeaderTemplate = (DataTemplate) Resources["serverComboTemplate"],
                Header = ServerHandler.IncomingServerDataList[serverIndex],
                StaysOpenOnClick = true,
                Tag = serverIndex
            };
            ProgramState.CurrentMainWindow.IncomingServerMenu.Items.Add(menuItem);
            // The subscribed incoming server is selected only if it is active. Its tray item is
            // highlighted with TrayBackgroundColor at half opacity and stored as the previous
            // highlight, so that later selections can clear it.
            if (server.Id == ApiComm.CurrentSubscriptionData.Subscription.IncomingServerId && server.IsActive)
            {
                selectedIndex = serverIndex;
                ProgramState.PreviousIncomingServerMenu =
                    (MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[serverIndex];
                ((MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[serverIndex]).Background =
                    (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
                ((MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[serverIndex]).Background.Opacity = 0.5;
            }

            ++serverIndex;
        }

        // ServersList maps each position in the full Servers list to a server Id. OutgoingIndex,
        // ShowOutlets and ShowOutletsTray all index through this map.
        serverIndex = 0;
        foreach (Server server in ApiComm.CurrentSubscriptionData.Servers)
        {
            ServerHandler.ServersList.Add(serverIndex, server.Id);
            ++serverIndex;
        }

        IncomingCombo.ItemsSource = ServerHandler.IncomingServerDataList;
        // When nothing matched and the first server is inactive, the first active server is chosen
        // instead. For example, [inactive, active, active] gives 1. If none is active, the index
        // stays 0.
        if (selectedIndex == 0 && !servers[0].IsActive)
        {
            for (int index = 1; index < servers.Count; ++index)
            {
                if (servers[index].IsActive)
                {
                    selectedIndex = index;
                    break;
                }
            }
        }

        // The highlight is applied to the chosen index only when no earlier highlight exists, for
        // example on the first build.
        if (ProgramState.PreviousIncomingServerMenu == null)
        {
            ProgramState.PreviousIncomingServerMenu =
                (MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[selectedIndex];
            ((MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[selectedIndex]).Background =
                (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            ((MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[selectedIndex]).Background.Opacity = 0.5;
        }

        IncomingCombo.SelectedIndex = selectedIndex;
        // Maps the selection back to its position in Servers by Id, which is the index
        // StateConnecting uses. For example, InputServers [B, D] inside Servers [A, B, C, D] with
        // D selected gives 3.
        ServerHandler.IncomingIndex = ApiComm.CurrentSubscriptionData.Servers.IndexOf(
            ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers, servers[selectedIndex].Id));
        // With double VPN, the outgoing side is set by ShowOutgoingServers. Otherwise the outgoing
        // index mirrors the incoming one, and the tray outlet submenus are rebuilt only during a
        // subscription change.
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
            return;
        ServerHandler.OutgoingIndex = IncomingCombo.SelectedIndex;
        if (!_isSubscriptionChanged)
            return;
        ShowOutletsTray();
    }

    /// <summary>
    /// Resolves the subscription's outgoing outlet to its server. If there is no outlet, or its
    /// server is inactive, it falls back to the first active server and rewrites OutgoingOutletId
    /// to that server's first outlet. It then rebuilds the outgoing combo and tray menu from
    /// Servers.
    /// </summary>
    private void ShowOutgoingServers()
    {
        Server outgoingServer = new Server();
        BrushConverter brushConverter = new BrushConverter();
        Outlet outlet = ApiComm.GetById(ApiComm.CurrentSubscriptionData.Outlets,
            ApiComm.CurrentSubscriptionData.Subscription.OutgoingOutletId);
        if (outlet != null)
            outgoingServer = ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers, outlet.ServerId);
        // For example, if the saved outlet's server is inactive and Servers is [inactive, X, Y],
        // then X is used. OutgoingOutletId becomes the first outlet in Outlets whose ServerId is
        // X's Id.
        if (outlet == null || !outgoingServer.IsActive)
        {
            foreach (Server activeServerInCurrentSubscr in ApiComm.CurrentSubscriptionData.Servers)
            {
                if (activeServerInCurrentSubscr.IsActive)
                {
                    outgoingServer = activeServerInCurrentSubscr;
                    foreach (Outlet serverOutlet in ApiComm.CurrentSubscriptionData.Outlets)
                    {
                        if (serverOutlet.ServerId == outgoingServer.Id)
                        {
                            ApiComm.CurrentSubscriptionData.Subscription.OutgoingOutletId = serverOutlet.Id;
                            break;
                        }
                    }

                    break;
                }
            }
        }

        // The lists are cleared and ItemsSource is detached before rebuilding, so the combo never
        // binds to a list that is half filled.
        ServerHandler.OutgoingServerDataList.Clear();
        ProgramState.CurrentMainWindow.OutgoingServerMenu.Items.Clear();
        OutgoingCombo.ItemsSource = null;
        int serverIndex = 0;
        int selectedIndex = 0;
        foreach (Server server in ApiComm.CurrentSubscriptionData.Servers)
        {
            ApiComm.DisplayWrapper<Server> displayWrapper = new ApiComm.DisplayWrapper<Server>(server,
                Program.GetCurrentLanguageString(server.Name));
            string imagePath = "/JallaLor;component/Images/Flags/" + server.Country + ".png";
            string host = server.Host.Split('.')[0];
            ServerHandler.OutgoingServerDataList.Add(new ServerHandler.ServerData()
            {
                Country = imagePath,
                Host = host + " —",
                Name = displayWrapper.ToString(),
                IsEnabled = server.IsActive
            });
            MenuItem menuItem = new MenuItem()
            {
                HeaderTemplate = (DataTemplate) Resources["serverComboTemplate"],
                Header = ServerHandler.OutgoingServerDataList[serverIndex],
                StaysOpenOnClick = true,
                Tag = serverIndex
            };
            ProgramState.CurrentMainWindow.OutgoingServerMenu.Items.Add(menuItem);
            // Highlights the tray item of the resolved outgoing server if it is active, and
            // remembers it as the previous highlight.
            if (server.Id == outgoingServer.Id && server.IsActive)
            {
                selectedIndex = serverIndex;
                ProgramState.PreviousOutgoingServerMenu =
                    (MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[serverIndex];
                ((MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[serverIndex]).Background =
                    (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
                ((MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[serverIndex]).Background.Opacity = 0.5;
            }

            ++serverIndex;
        }

        OutgoingCombo.ItemsSource = ServerHandler.OutgoingServerDataList;
        // With no earlier highlight, index 0 is highlighted. That is the selected index whenever
        // nothing matched.
        if (ProgramState.PreviousOutgoingServerMenu == null)
        {
            ProgramState.PreviousOutgoingServerMenu =
                (MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[selectedIndex];
            ((MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[selectedIndex]).Background =
                (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            ((MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[selectedIndex]).Background.Opacity = 0.5;
        }

        // Clearing ItemsSource earlier emptied the selection, so this assignment raises
        // OutgoingCombo_SelectionChanged, which rebuilds the outlets for the selected server.
        OutgoingCombo.SelectedIndex = selectedIndex;
        ServerHandler.OutgoingIndex = OutgoingCombo.SelectedIndex;
        if (!_isSubscriptionChanged)
            return;
        ShowOutletsTray();
    }

    /// <summary>
    /// With double VPN, moves the tray highlight to the chosen incoming server and maps the choice
    /// into Servers positions. With a single list, the incoming server is also the exit, so
    /// OutgoingIndex, the outlets and the tooltip follow it.
    /// </summary>
    private void IncomingCombo_SelectionChanged(object sender, EventArgs e)
    {
        // ItemsSource is null while ShowIncomingServers rebuilds. In that case only the logging
        // below runs.
        if (IncomingCombo.ItemsSource != null)
        {
            if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
            {
                BrushConverter brushConverter = new BrushConverter();
                MenuItem incomingServerMenu =
                    (MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[IncomingCombo.SelectedIndex];
                if (incomingServerMenu != ProgramState.PreviousIncomingServerMenu)
                {
                    ProgramState.PreviousIncomingServerMenu.Background =
                        (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                    ProgramState.PreviousIncomingServerMenu = incomingServerMenu;
                }

                incomingServerMenu.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
                incomingServerMenu.Background.Opacity = 0.5;
            }

            // Example: InputServers [B, D] and Servers [A, B, C, D] with combo index 1 gives
            // IncomingIndex 3. Without double VPN, the combo index is used directly.
            ServerHandler.IncomingIndex = ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable
                ? ApiComm.CurrentSubscriptionData.Servers.IndexOf(ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers,
                    ApiComm.CurrentSubscriptionData.InputServers[IncomingCombo.SelectedIndex].Id))
                : IncomingCombo.SelectedIndex;
            if (!ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
            {
                ServerHandler.OutgoingIndex = IncomingCombo.SelectedIndex;
                ShowOutlets();
                ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Text =
                    ServerHandler.IncomingServerDataList[ProgramState.CurrentMainArea.IncomingCombo.SelectedIndex]
                        .Host + " " +
                    ServerHandler.IncomingServerDataList[ProgramState.CurrentMainArea.IncomingCombo.SelectedIndex]
                        .Name;
            }
        }

        // SelectedIndex is -1 while the list is detached, and SelectedValue is read only when an
        // item is selected.
        if (IncomingCombo.SelectedIndex >= 0)
        {
            ServerHandler.ServerData selectedValue = (ServerHandler.ServerData) IncomingCombo.SelectedValue;
            Program.Log("Incoming server selection changed. Current incoming server  - " + selectedValue.Host + " " +
                        selectedValue.Name);
        }
        else
        {
            Program.Log("Incoming server selection changed. Current incoming server empty");
        }
    }

    /// <summary>
    /// Moves the tray highlight, sets OutgoingIndex and rebuilds the outlets. While a tunnel is
    /// active, it also pushes the change through SubscriptionUpdate and rolls the selection back on
    /// failure. The spinner, shown only when connected, is hidden at the end on every path.
    /// </summary>
    private async void OutgoingCombo_SelectionChanged(object sender, EventArgs e)
    {
        Program.Log("Outgoing server selection changed");
        if (OutgoingCombo.ItemsSource != null)
        {
            if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
            {
                BrushConverter brushConverter = new BrushConverter();
                MenuItem outgoingServerMenu =
                    (MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[OutgoingCombo.SelectedIndex];
                if (outgoingServerMenu != ProgramState.PreviousOutgoingServerMenu)
                {
                    ProgramState.PreviousOutgoingServerMenu.Background =
                        (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                    ProgramState.PreviousOutgoingServerMenu = outgoingServerMenu;
                }

                outgoingServerMenu.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
                outgoingServerMenu.Background.Opacity = 0.5;
            }

            ServerHandler.OutgoingIndex = OutgoingCombo.SelectedIndex;
            ShowOutlets();
            // CurrentState is checked after ShowOutlets, which may already have raised the outlet
            // handler, and that handler hides the spinner.
            if (CurrentState == ProgramState.State.Connected)
                ConnectLoadingSpinner.Visibility = Visibility.Visible;
            if (Ovpn.IsOvpnActive || Ppp.ActiveConnection != null)
            {
                // The outlet combo stays disabled during the awaited update, so the user cannot
                // change it mid-request.
                OutletChoose.IsEnabled = false;
                bool outletUpdateSucceed = await ApiComm.SubscriptionUpdate();
                if (outletUpdateSucceed)
                {
                    OutgoingSelectedIndex = OutgoingCombo.SelectedIndex;
                    OutletSelectedIndex = OutletChoose.SelectedIndex;
                }
                else
                {
                    // Restoring the index raises this handler again with the old server. Because
                    // the tunnel is still active, that call issues another SubscriptionUpdate.
                    OutgoingCombo.SelectedIndex = OutgoingSelectedIndex;
                    OutletChoose.SelectedIndex = OutletSelectedIndex;
                }

                ShowClientGeolocationData(0);
                OutletChoose.IsEnabled = true;
                ServerHandler.ServerData selectedValue = (ServerHandler.ServerData) OutgoingCombo.SelectedValue;
                Program.Log("Outgoing server was changed to: " + selectedValue.Host + " " + selectedValue.Name);
                // Raising ClickEvent on the RefreshPorts button runs its click handler, so the
                // port list is reloaded for the new exit.
                ProgramState.CurrentPortForwardingArea.RefreshPorts.RaiseEvent(
                    new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            // The time zone comes from the server that ServersList maps OutgoingIndex to. It is
            // applied only while connected and when synchronization is enabled.
            if (ProgramState.SynchronizeTimeZone && CurrentState == ProgramState.State.Connected)
                TimeZoneChange.SetTimeZone(ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers,
                    ServerHandler.ServersList[ServerHandler.OutgoingIndex]).Timezone);
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Text =
                ServerHandler.OutgoingServerDataList[ProgramState.CurrentMainArea.OutgoingCombo.SelectedIndex].Host +
                " " + ServerHandler.OutgoingServerDataList[ProgramState.CurrentMainArea.OutgoingCombo.SelectedIndex]
                    .Name;
        }

        if (OutgoingCombo.SelectedIndex >= 0)
        {
            ServerHandler.ServerData selectedValue = (ServerHandler.ServerData) OutgoingCombo.SelectedValue;
            Program.Log("Outgoing server selection changed. Current outgoing server - " + selectedValue.Host + " " +
                        selectedValue.Name);
        }
        else
        {
            Program.Log("Outgoing server selection changed. Current outgoing server empty");
        }

        ConnectLoadingSpinner.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// The tooltip is updated only after initialization and when an item is selected. The
    /// index-to-name mapping in the log messages is the one used throughout: 0 PPTP, 1 L2TP, 2
    /// OpenVPN, 3 StealthVPN, 4 IKEv2.
    /// </summary>
    private void VPNType_SelectionChanged(object sender, EventArgs e)
    {
        if (!_isInitializing && VPNType.SelectedIndex >= 0)
        {
            // The cast holds for the ComboBoxItem entries that SubscriptionChanged adds, where
            // Content is the protocol name.
            string vpnTypeName = (string) ((ComboBoxItem) VPNType.SelectedValue).Content;
            ProgramState.CurrentMainWindow.ToolTipCurrentVpnType.Text = Properties.Resources.VpnType + ": " + vpnTypeName;
        }

        switch (VPNType.SelectedIndex)
        {
            case 0:
                Program.Log("VPN type selection changed. Current VPN type - PPTP");
                break;
            case 1:
                Program.Log("VPN type selection changed. Current VPN type - L2TP");
                break;
            case 2:
                Program.Log("VPN type selection changed. Current VPN type - OpenVPN");
                break;
            case 3:
                Program.Log("VPN type selection changed. Current VPN type - StealthVPN");
                break;
            case 4:
                Program.Log("VPN type selection changed. Current VPN type - IKEv2");
                break;
        }
    }

    /// <summary>
    /// Fills each server's tray submenu with its outlets, using the outgoing menu under double VPN
    /// and the incoming menu otherwise. Outlet i of server n gets the Tag "n i". It expects the
    /// chosen menu to have an item for every ServersList index.
    /// </summary>
    private void ShowOutletsTray()
    {
        MenuItem serverMenu = ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable
            ? ProgramState.CurrentMainWindow.OutgoingServerMenu
            : ProgramState.CurrentMainWindow.IncomingServerMenu;

        // Очищаем все сервера в трее
        if (ProgramState.IsSimpleAppVersion)
        {
            // In simple mode, the submenus stay empty. This also causes BrushOutlet's outlet
            // lookup to find nothing.
            foreach (var server in serverMenu.Items)
                ((MenuItem) server).Items.Clear();
            return;
        }

        BrushConverter brushConverter = new BrushConverter();

        for (int numServer = 0; numServer < ServerHandler.ServersList.Count; ++numServer)
        {
            int numOutlet = 0;
            ((MenuItem) serverMenu.Items[numServer]).Items.Clear();
            foreach (Outlet outlet in OutletHandler.OrderedOutletsList)
            {
                // Outlets are taken in OrderedOutletsList order, filtered by the server Id at this
                // index, so numOutlet counts only this server's outlets.
                if (outlet.ServerId != ServerHandler.ServersList[numServer]) continue;

                var outletWrapper = new ApiComm.DisplayWrapper<Outlet>(outlet, outlet.Address);
                // For example, the first outlet of the third server gets the Tag "2 0".
                var menuItem = new MenuItem
                {
                    Header = outletWrapper, StaysOpenOnClick = true, Tag = numServer + " " + numOutlet
                };
                ((MenuItem) serverMenu.Items[numServer]).Items.Add(menuItem);
                // The subscribed outgoing outlet is highlighted and becomes the remembered outlet
                // highlight.
                if (outlet.Id == ApiComm.CurrentSubscriptionData.Subscription.OutgoingOutletId)
                {
                    var item = (MenuItem) ((MenuItem) serverMenu.Items[numServer]).Items[numOutlet];
                    ProgramState.PreviousOutletMenu = item;
                    item.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
                    item.Background.Opacity = 0.5;
                }

                ++numOutlet;
            }
        }
    }

    /// <summary>
    /// Rebuilds OutletChoose and the tray OutletMenu for the server at OutgoingIndex. It maps each
    /// list position to an outlet Id in OutletsList, selects the subscribed outlet or falls back to
    /// the first one, and highlights the matching tray item.
    /// </summary>
    private void ShowOutlets()
    {
        int outletIndex = 0;
        BrushConverter brushConverter = new BrushConverter();
        // This must be set before Items.Clear, because clearing and selecting raise
        // OutletChoose_SelectionChanged, which checks the flag to skip repainting and server
        // calls.
        _isChangingFromShowOutlets = true;
        OutletHandler.OutletsList.Clear();
        OutletChoose.Items.Clear();
        ProgramState.CurrentMainWindow.OutletMenu.Items.Clear();
        foreach (Outlet outlet in OutletHandler.OrderedOutletsList)
        {
            if (outlet.ServerId == ServerHandler.ServersList[ServerHandler.OutgoingIndex])
            {
                ApiComm.DisplayWrapper<Outlet> displayWrapper = new ApiComm.DisplayWrapper<Outlet>(outlet,
                    outlet.Address);
                OutletChoose.Items.Add(displayWrapper);
                MenuItem menuItem = new MenuItem()
                {
                    Header = displayWrapper,
                    StaysOpenOnClick = true,
                    Tag = outletIndex.ToString()
                };
                ProgramState.CurrentMainWindow.OutletMenu.Items.Add(menuItem);
                // OutletsList keys match positions in both OutletChoose and OutletMenu, because
                // all three are filled in the same iteration.
                OutletHandler.OutletsList.Add(outletIndex, outlet.Id);
                if (outlet.Id == ApiComm.CurrentSubscriptionData.Subscription.OutgoingOutletId)
                {
                    OutletChoose.SelectedIndex = outletIndex;
                    OutletHandler.OutletIndex = OutletChoose.SelectedIndex;
                }

                ++outletIndex;
            }
        }

        // If the subscribed outlet is not on this server, the first outlet is chosen. For example,
        // after switching the exit server, index 0 is selected.
        if (OutletChoose.SelectedIndex < 0)
        {
            OutletChoose.SelectedIndex = 0;
            OutletHandler.OutletIndex = OutletChoose.SelectedIndex;
        }

        ProgramState.PreviousOutletSelection =
            (MenuItem) ProgramState.CurrentMainWindow.OutletMenu.Items[OutletChoose.SelectedIndex];
        ((MenuItem) ProgramState.CurrentMainWindow.OutletMenu.Items[OutletChoose.SelectedIndex]).Background =
            (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
        ((MenuItem) ProgramState.CurrentMainWindow.OutletMenu.Items[OutletChoose.SelectedIndex]).Background.Opacity =
            0.5;
        // During a subscription change, the per-server tray highlighting is done by
        // ShowOutletsTray, so BrushOutlet runs only for ordinary rebuilds.
        if (!_isSubscriptionChanged)
            BrushOutlet();
        _isChangingFromShowOutlets = false;
    }

    /// <summary>
    /// Moves the tray highlight to the current server and then to the outlet at OutletChoose's
    /// index inside that server's submenu. The incoming menu is used without double VPN and the
    /// outgoing menu with it.
    /// </summary>
    private void BrushOutlet()
    {
        if (!ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
        {
            BrushConverter brushConverter = new BrushConverter();
            MenuItem incomingServerMenu =
                (MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[IncomingCombo.SelectedIndex];
            if (incomingServerMenu != ProgramState.PreviousIncomingServerMenu)
            {
                ProgramState.PreviousIncomingServerMenu.Background =
                    (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                ProgramState.PreviousIncomingServerMenu = incomingServerMenu;
            }

            incomingServerMenu.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            incomingServerMenu.Background.Opacity = 0.5;
            MenuItem menuItem = null;
            // The lookup throws when the submenu has fewer items than the index, for example when
            // simple mode has emptied it. The exception is caught, and menuItem stays null.
            try
            {
                menuItem =
                    (MenuItem) ((MenuItem) ProgramState.CurrentMainWindow.IncomingServerMenu.Items[
                        IncomingCombo.SelectedIndex]).Items[OutletChoose.SelectedIndex];
            }
            catch
            {
            }

            // The remembered outlet item is replaced even by null. The old highlight is removed
            // first, so a failed lookup leaves no outlet highlighted.
            if (menuItem != ProgramState.PreviousOutletMenu && ProgramState.PreviousOutletMenu != null)
            {
                ProgramState.PreviousOutletMenu.Background = (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                ProgramState.PreviousOutletMenu = menuItem;
            }

            if (menuItem == null)
                return;
            menuItem.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            menuItem.Background.Opacity = 0.5;
        }
        else
        {
            // Same steps as above, applied to the outgoing tray menu and OutgoingCombo under
            // double VPN.
            BrushConverter brushConverter = new BrushConverter();
            MenuItem serverMenu = (MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[
                OutgoingCombo.SelectedIndex];
            if (serverMenu != ProgramState.PreviousOutgoingServerMenu)
            {
                ProgramState.PreviousOutgoingServerMenu.Background =
                    (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                ProgramState.PreviousOutgoingServerMenu = serverMenu;
            }

            serverMenu.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            serverMenu.Background.Opacity = 0.5;
            MenuItem menuItem = null;
            try
            {
                menuItem =
                    (MenuItem) ((MenuItem) ProgramState.CurrentMainWindow.OutgoingServerMenu.Items[
                        OutgoingCombo.SelectedIndex]).Items[OutletChoose.SelectedIndex];
            }
            catch
            {
            }

            if (menuItem != ProgramState.PreviousOutletMenu && ProgramState.PreviousOutletMenu != null)
            {
                ProgramState.PreviousOutletMenu.Background = (Brush) brushConverter.ConvertFrom("#00FFFFFF");
                ProgramState.PreviousOutletMenu = menuItem;
            }

            if (menuItem == null)
                return;
            menuItem.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            menuItem.Background.Opacity = 0.5;
        }
    }

    /// <summary>
    /// Reconfigures the whole panel for the current subscription. It toggles the OpenVPN-dependent
    /// settings panels, adds or removes protocol items 2 to 4 and restores the saved protocol. It
    /// then shows or hides the outgoing controls and rebuilds the server and outlet lists in
    /// dependency order. _isSubscriptionChanged is true for the whole run.
    /// </summary>
    public void SubscriptionChanged()
    {
        _isSubscriptionChanged = true;
        Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        if (ProgramState.CurrentSettingsArea != null)
        {
            if (ApiComm.CurrentSubscriptionData.TariffPlan.IsOpenVpnAvailable)
            {
                ProgramState.CurrentSettingsArea.OvpnOverTcpPanel.Visibility = Visibility.Visible;
                ProgramState.CurrentSettingsArea.StealthVpnTypePanel.Visibility = Visibility.Visible;
                ProgramState.CurrentSettingsArea.StealthVpnTypeComboPanel.Visibility = Visibility.Visible;
            }
            else
            {
                ProgramState.CurrentSettingsArea.OvpnOverTcpPanel.Visibility = Visibility.Collapsed;
                ProgramState.CurrentSettingsArea.StealthVpnTypePanel.Visibility = Visibility.Collapsed;
                ProgramState.CurrentSettingsArea.StealthVpnTypeComboPanel.Visibility = Visibility.Collapsed;
            }
        }

        // Two items means only indexes 0 and 1 exist. The three added items become indexes 2, 3
        // and 4, matching the mapping logged in VPNType_SelectionChanged.
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsOpenVpnAvailable && VPNType.Items.Count <= 2)
        {
            ComboBoxItem openVpnItem = new ComboBoxItem();
            ComboBoxItem stealthVpnItem = new ComboBoxItem();
            ComboBoxItem ikev2Item = new ComboBoxItem();
            openVpnItem.Content = "OpenVPN";
            stealthVpnItem.Content = "StealthVPN";
            ikev2Item.Content = "IKEv2";
            VPNType.Items.Add(openVpnItem);
            VPNType.Items.Add(stealthVpnItem);
            VPNType.Items.Add(ikev2Item);
            VPNType.Items.Refresh();
            switch (configuration.AppSettings.Settings["LastProtocol"].Value)
            {
                case "0":
                    VPNType.SelectedIndex = 0;
                    break;
                case "2":
                    VPNType.SelectedIndex = 2;
                    break;
                case "3":
                    VPNType.SelectedIndex = 3;
                    break;
                case "4":
                    VPNType.SelectedIndex = 4;
                    break;
            }
        }
        else if (!ApiComm.CurrentSubscriptionData.TariffPlan.IsOpenVpnAvailable && VPNType.Items.Count > 2)
        {
            // Each removal shifts the next item down to index 2, so three removals at 2 delete the
            // items at original indexes 2, 3 and 4.
            VPNType.Items.RemoveAt(2);
            VPNType.Items.RemoveAt(2);
            VPNType.Items.RemoveAt(2);
        }

        // With OpenVPN available, any value from "0" to "4" becomes its index and anything else
        // becomes 2. Without OpenVPN, only "0", "1" and "4" are used directly, as in the
        // Initialized handler.
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsOpenVpnAvailable)
        {
            switch (configuration.AppSettings.Settings["LastProtocol"].Value)
            {
                case "0":
                    VPNType.SelectedIndex = 0;
                    break;
                case "1":
                    VPNType.SelectedIndex = 1;
                    break;
                case "2":
                    VPNType.SelectedIndex = 2;
                    break;
                case "3":
                    VPNType.SelectedIndex = 3;
                    break;
                case "4":
                    VPNType.SelectedIndex = 4;
                    break;
                default:
                    VPNType.SelectedIndex = 2;
                    break;
            }
        }
        else
        {
            switch (configuration.AppSettings.Settings["LastProtocol"].Value)
            {
                case "0":
                    VPNType.SelectedIndex = 0;
                    break;
                case "1":
                    VPNType.SelectedIndex = 1;
                    break;
                case "4":
                    VPNType.SelectedIndex = 4;
                    break;
                default:
                    VPNType.SelectedIndex = 2;
                    break;
            }
        }

        ActiveSubscription.Text = Program.GetCurrentLanguageString(ApiComm.CurrentSubscriptionData.TariffPlan.Name) +
                                  " — " + ApiComm.CurrentSubscriptionData.Subscription.VpnLogin;
        // The order matters. ShowOutlets reads ServerHandler.OutgoingIndex, which
        // ShowOutgoingServers sets under double VPN and ShowIncomingServers sets otherwise.
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
        {
            OutgoingText.Visibility = Visibility.Visible;
            OutgoingPanel.Visibility = Visibility.Visible;
            if (ProgramState.CurrentSettingsArea != null)
            {
                ProgramState.CurrentSettingsArea.AutoSwitchServerPanel.Visibility = Visibility.Visible;
                ProgramState.CurrentSettingsArea.AutoSwitchServerComboPanel.Visibility = Visibility.Visible;
            }

            ProgramState.CurrentMainWindow.OutgoingServerMenu.Visibility = Visibility.Visible;
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Visible;
            ShowIncomingServers();
            ShowOutgoingServers();
            ShowOutlets();
            // The tooltip text is prepared here but kept collapsed. StateConnected makes it
            // visible.
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Text =
                ServerHandler.OutgoingServerDataList[ProgramState.CurrentMainArea.OutgoingCombo.SelectedIndex].Host +
                " " + ServerHandler.OutgoingServerDataList[ProgramState.CurrentMainArea.OutgoingCombo.SelectedIndex]
                    .Name;
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Collapsed;
        }
        else
        {
            OutgoingText.Visibility = Visibility.Hidden;
            OutgoingPanel.Visibility = Visibility.Hidden;
            if (ProgramState.CurrentSettingsArea != null)
            {
                ProgramState.CurrentSettingsArea.AutoSwitchServerPanel.Visibility = Visibility.Hidden;
                ProgramState.CurrentSettingsArea.AutoSwitchServerComboPanel.Visibility = Visibility.Hidden;
            }

            ProgramState.CurrentMainWindow.OutgoingServerMenu.Visibility = Visibility.Collapsed;
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Collapsed;
            // Without double VPN, ShowIncomingServers also sets OutgoingIndex, so ShowOutlets
            // lists the incoming server's outlets.
            ShowIncomingServers();
            ShowOutlets();
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Text =
                ServerHandler.IncomingServerDataList[ProgramState.CurrentMainArea.IncomingCombo.SelectedIndex].Host +
                " " + ServerHandler.IncomingServerDataList[ProgramState.CurrentMainArea.IncomingCombo.SelectedIndex]
                    .Name;
            ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Collapsed;
        }

        // The tray tooltip starts in the disconnected state with the current address and protocol
        // name.
        ProgramState.CurrentMainWindow.ToolTipCurrentStatusText.Text = Properties.Resources.StatusDisconnected;
        ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
        ProgramState.CurrentMainWindow.ToolTipCurrentVpnType.Text = Properties.Resources.VpnType + ": " + VPNType.Text;
        ProgramState.CurrentMainWindow.ToolTipBorder.Visibility = Visibility.Visible;
        _isSubscriptionChanged = false;
    }

    /// <summary>
    /// Handles an outlet change. It moves the tray OutletMenu highlight and the per-server submenu
    /// highlight. While a tunnel is active and the change came from the user, it sends the change
    /// through SubscriptionUpdate and restores the previous indexes on failure. OutletIndex is
    /// updated on every call, including rebuilds from ShowOutlets.
    /// </summary>
    private async void OutletChoose_SelectionChanged(object sender, EventArgs e)
    {
        if (CurrentState == ProgramState.State.Connected)
            ConnectLoadingSpinner.Visibility = Visibility.Visible;
        if (!_isChangingFromShowOutlets)
        {
            MenuItem menuItem =
                (MenuItem) ProgramState.CurrentMainWindow.OutletMenu.Items[OutletChoose.SelectedIndex];
            BrushConverter brushConverter = new BrushConverter();
            // PreviousOutletSelection tracks the flat OutletMenu. PreviousOutletMenu, which
            // BrushOutlet updates next, tracks the per-server submenus.
            ProgramState.PreviousOutletSelection.Background = (Brush) brushConverter.ConvertFrom("#00FFFFFF");
            ProgramState.PreviousOutletSelection = menuItem;
            menuItem.Background = (Brush) brushConverter.ConvertFrom(Properties.Resources.TrayBackgroundColor);
            menuItem.Background.Opacity = 0.5;
        }

        if (!_isChangingFromShowOutlets)
            BrushOutlet();
        // Recorded even while ShowOutlets is rebuilding, so OutletHandler.OutletIndex always
        // follows the combo.
        OutletHandler.OutletIndex = OutletChoose.SelectedIndex;
        if (Ovpn.IsOvpnActive || Ppp.ActiveConnection != null)
        {
            if (!_isChangingFromShowOutlets)
            {
                Program.Log("Outlet was changed to: " + OutletChoose.SelectedItem);
                bool outletUpdateSucceed = await ApiComm.SubscriptionUpdate();
                if (outletUpdateSucceed)
                {
                    OutgoingSelectedIndex = OutgoingCombo.SelectedIndex;
                    OutletSelectedIndex = OutletChoose.SelectedIndex;
                }
                else
                {
                    // Restoring OutgoingCombo first can raise its handler and rebuild the outlets.
                    // The outlet index is then set again, which raises this handler once more.
                    OutgoingCombo.SelectedIndex = OutgoingSelectedIndex;
                    OutletChoose.SelectedIndex = OutletSelectedIndex;
                }

                ShowClientGeolocationData(0);
            }
        }

        if (OutletChoose.SelectedIndex >= 0)
        {
            Program.Log("Outlet selection changed. Current outlet - " + OutletChoose.SelectedItem);
        }
        else
        {
            Program.Log("Outlet selection changed. Current outlet empty");
        }

        ConnectLoadingSpinner.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Sets the address label to "loading". Then either shows the selected outlet, when connected,
    /// connecting or retrying, or loads coordinates and decides whether to display them. The first
    /// pass during initialization stores the starting address. Callers in this file always pass 0
    /// for currentTry.
    /// </summary>
    public async void ShowClientGeolocationData(int currentTry)
    {
        Program.Log("Show geolocation data");
        this.Dispatcher.Invoke((Action) delegate
        {
            CurrentIP.Text = Properties.Resources.CurrentIp + " " + Properties.Resources.LoadingIp;
            ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
            ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
        });
        // In these states, no lookup is made and the selected outlet item's text is shown as the
        // current address.
        if (CurrentState == ProgramState.State.Connected || CurrentState == ProgramState.State.Connecting ||
            CurrentState == ProgramState.State.TryingConnect)
        {
            this.Dispatcher.Invoke((Action) delegate
            {
                CurrentIP.Text = Properties.Resources.CurrentIp + " " + OutletChoose.SelectedItem;
                ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
                ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
            });
            return;
        }

        await ApiComm.LoadClientCoordinatesAsync();
        // Compares against the stored start address only after initialization, when currentTry is
        // not 10 and no existing PPP session is flagged. For example, in MainMenu with an
        // unchanged address, the ARP cache is cleared on try 0 and the address is shown.
        if (_previousIp != null && currentTry != IpChangeTries && !Ppp.IsJallaLorAlreadyConnected)
        {
            // A changed address is shown immediately and ends the pass.
            if (ApiComm.Coordinates.Ip != _previousIp)
            {
                this.Dispatcher.Invoke((Action) delegate
                {
                    CurrentIP.Text = Properties.Resources.CurrentIp + " " + ApiComm.Coordinates.Ip;
                    ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
                    ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
                });
                return;
            }

            // The ARP cache is cleared only on the first try.
            if (currentTry == 0)
                Cmd.ClearArpCache();
            // Outside MainMenu, an unchanged address is not shown here. Execution falls through to
            // the _isInitializing check, which returns once initialization is over.
            if (CurrentState == ProgramState.State.MainMenu)
            {
                this.Dispatcher.Invoke((Action) delegate
                {
                    CurrentIP.Text = Properties.Resources.CurrentIp + " " + ApiComm.Coordinates.Ip;
                    ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
                    ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
                });
                return;
            }
        }
        else if (Ppp.IsJallaLorAlreadyConnected)
        {
            this.Dispatcher.Invoke((Action) delegate
            {
                CurrentIP.Text = Properties.Resources.CurrentIp + " " + ApiComm.Coordinates.Ip;
                ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
                ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
            });
            return;
        }

        // Only the first pass after Initialized gets past this point, because it clears the flag
        // below.
        if (!_isInitializing)
            return;
        this.Dispatcher.Invoke((Action) delegate
        {
            CurrentIP.Text = Properties.Resources.CurrentIp + " " + ApiComm.Coordinates.Ip;
            ProgramState.CurrentMainWindow.ToolTipCurrentIp.Text = CurrentIP.Text;
            ProgramState.CurrentMainWindow.IpAddressMenu.Header = CurrentIP.Text;
        });
        // The starting address is stored where SetIpOnStart reads it back, and it also becomes the
        // baseline for later comparisons.
        Logic.Ip.IpOnStart = ApiComm.Coordinates.Ip;
        _previousIp = ApiComm.Coordinates.Ip;
        _isInitializing = false;
    }

    private void ActiveSubscription_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Program.Log("Active subscription clicked");
        // The personal area opens only from a stable state. During any transition, the user gets
        // an information message instead.
        if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.MainMenu ||
            ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Connected)
        {
            ProgramState.CurrentMainWindow.ContentControl.Content = ProgramState.CurrentPersonalArea;
            ProgramState.CurrentMainWindow.UnfocusPanel();
            ProgramState.CurrentMainWindow.UserProfileWrap.Background = Brushes.White;
        }
        else
        {
            MessageBox.Show(Properties.Resources.MessageBoxChangingState, Properties.Resources.Information, MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
        }
    }

    /// <summary>
    /// Also reached when the Resume branch raises ClickEvent on ConnectButton.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        Program.Log("Connect button clicked");
        Connect wrapper = new Connect(this);
        await wrapper.ConnectProcedure();
    }

    /// <summary>
    /// Tears down the session and returns the UI to idle. It stops OpenVPN and the stealth tunnel,
    /// re-enables controls, clears the ARP cache and restores the sleep, kill-switch, DNS, time
    /// zone and IPv6 settings, then shows the offline icon. CurrentState becomes MainMenu only at
    /// the end, so the steps before that still see the previous state.
    /// </summary>
    public void StateMainMenu()
    {
        Program.Log("State main menu");

        // main logic
        if (Ovpn.VpnProcess != null && !Ovpn.VpnProcess.HasExited)
            Ovpn.DisableOvpn();
        // Index 3 is StealthVPN. StealthVpnType 0 stops the SSL client, and any other value clears
        // the SSH tunnel's KeepAlive.
        if (VPNType.SelectedIndex == 3)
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

        // Tray icon and ui
        ProgramState.IsDisconnected = true;
        ProgramState.CurrentMainWindow.ShowBalloonDisconnected();
        ProgramState.CurrentMainWindow.ToolTipCurrentStatusText.Text = Properties.Resources.StatusDisconnected;
        ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Collapsed;
        ProgramState.CurrentPersonalArea.RefreshSubsTooltipImage.Visibility = Visibility.Hidden;
        ConnectButton.Content = Properties.Resources.Connect;
        ConnectButton.IsEnabled = true;
        OutletChoose.IsEnabled = true;
        OutgoingCombo.IsEnabled = true;
        IncomingBorder.IsEnabled = true;
        VPNType.IsEnabled = true;
        ActiveSubscription.IsEnabled = true;
        SimpleProSwitch.IsEnabled = true;
        ProgramState.CurrentMainWindow.ConnectMenu.Visibility = Visibility.Visible;
        ProgramState.CurrentMainWindow.ConnectMenu.IsEnabled = true;
        ProgramState.CurrentMainWindow.DisconnectMenu.Visibility = Visibility.Collapsed;
        ProgramState.CurrentMainWindow.IncomingServerMenu.IsEnabled = true;
        ProgramState.CurrentMainWindow.OutgoingServerMenu.IsEnabled = true;
        ProgramState.CurrentMainWindow.KillswitchMenu.IsEnabled = true;
        ProgramState.CurrentMainWindow.OutletMenu.Visibility = Visibility.Collapsed;
        ProgramState.CurrentPersonalArea.ScrollViewerGrid.IsEnabled = true;
        ProgramState.CurrentPersonalArea.RefreshSubscriptions.IsEnabled = true;
        ProgramState.CurrentSettingsArea.StealthVpnTypeCombo.IsEnabled = true;
        ConnectLoadingSpinner.Visibility = Visibility.Hidden;

        Program.Log("State main menu. Clearing arp cache");
        Cmd.ClearArpCache();

        // settings
        if (ProgramState.DisableSleepActiveVpn) SleepModeHandler.EnableSleepMode();
        // Simple mode always returns to index 2, which is OpenVPN.
        if (ProgramState.IsSimpleAppVersion) VPNType.SelectedIndex = 2;
        Program.Log("State main menu. Checking killswitch option");
        // The route and server unblock are removed whenever the kill switch is on. The extra
        // filter sequence runs only when an existing PPP session was flagged, and clearing that
        // flag afterwards keeps the sequence from running twice.
        if (ProgramState.KillSwitch)
        {
            RouteChangeState.DeleteRouteToServer();
            Wfp.DeleteUnblockConnectionToServerProcedure();
            if (Ppp.IsJallaLorAlreadyConnected)
            {
                Wfp.UnblockConnectionProcedure();
                Wfp.DeleteUnblockLanProcedure();
                Wfp.BlockConnectionProcedure(VpnState.InternetInterfaceIndex);
                Wfp.UnblockLanProcedure();
                Ppp.IsJallaLorAlreadyConnected = false;
            }
        }

        Program.Log("State main menu. Checking if program should return DNS");
        // The DNS restore is attempted only when DNS has not yet been returned. A failed attempt
        // shows the fatal DNS error message.
        if (!Wfp.IsDnsReturned && !Wfp.DnsUnblockProcedure())
        {
            MessageBox.Show(Properties.Resources.MessageBoxWfpDnsBlockFatalError, Properties.Resources.Error, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        Program.Log("State main menu. Checking if program should return timezone");
        if (!TimeZoneChange.IsTimezoneReturned)
        {
            TimeZoneChange.ReturnTimeZone();
        }

        Program.Log("State main menu. Checking if program should return IPv6");
        if (!Logic.Ip.IsIpv6Returned)
        {
            Logic.Ip.EnableIpv6();
        }

        // GetResourceStream is read through ?., so a null result ends in InvalidOperationException
        // instead of an icon built from null.
        ProgramState.CurrentMainWindow.TaskbarIcon.Icon = new System.Drawing.Icon(System.Windows.Application
            .GetResourceStream(new Uri("pack://application:,,,/JallaLor;component/Images/Ico/Offline.ico"))
            ?.Stream ?? throw new InvalidOperationException());
        CurrentState = ProgramState.State.MainMenu;
    }

    /// <summary>
    /// Sets CurrentState to Connecting before anything else, then locks the controls. With the kill
    /// switch on, it opens a path to the incoming server's ExternalIp, chosen by IncomingIndex,
    /// which is a position in Servers. It adds a route only for OpenVPN (index 2).
    /// </summary>
    public void StateConnecting()
    {
        Program.Log("State connecting. Disable components");
        CurrentState = ProgramState.State.Connecting;
        ConnectLoadingSpinner.Visibility = Visibility.Visible;
        ConnectButton.Content = Properties.Resources.Connecting;
        DisableEverything();
        Program.Log("State connecting. Checking killswitch option");
        if (ProgramState.KillSwitch)
        {
            Program.Log("State connecting. Killswitch is active, adding route to server");
            if (VPNType.SelectedIndex == 2) RouteChangeState.AddRouteToServer();
            if (!Wfp.UnblockConnectionToServerProcedure(
                    ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp,
                    VpnState.InternetInterfaceIndex))
                MessageBox.Show(Properties.Resources.MessageBoxWfpErrorUnblockToServer, Properties.Resources.Error, MessageBoxButton.OK,
                    MessageBoxImage.Error);
        }
        else if (Ppp.IsNonJallaLorAlreadyConnected)
        {
            Program.Log("State connecting. There's already PPP connection, adding route to server");
        }

        NetworkInterfaceHandler.GetActiveInterfaces();
    }

    /// <summary>
    /// Like StateConnecting, except that the Connect button is re-enabled after DisableEverything.
    /// Also, when another PPP session exists without the kill switch, it adds the server route for
    /// OpenVPN.
    /// </summary>
    public void StateTryingConnect()
    {
        Program.Log("State trying to connect");
        CurrentState = ProgramState.State.TryingConnect;
        ConnectLoadingSpinner.Visibility = Visibility.Visible;
        DisableEverything();
        ConnectButton.Content = Properties.Resources.TryingConnect;
        ConnectButton.IsEnabled = true;
        Program.Log("State trying to connect. Checking killswitch option");
        if (ProgramState.KillSwitch)
        {
            Program.Log("State trying to connect. Killswitch is active adding route to server");
            if (Ppp.IsNonJallaLorAlreadyConnected) Program.Log("State trying to connect. And already connected");
            if (VPNType.SelectedIndex == 2) RouteChangeState.AddRouteToServer();
            if (!Wfp.UnblockConnectionToServerProcedure(
                    ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].ExternalIp,
                    VpnState.InternetInterfaceIndex))
                MessageBox.Show(Properties.Resources.MessageBoxWfpErrorUnblockToServer,
                    Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (Ppp.IsNonJallaLorAlreadyConnected)
        {
            Program.Log("State trying to connect. There's already PPP connection, adding route to server");
            if (VPNType.SelectedIndex == 2)
                RouteChangeState.AddRouteToServer();
        }

        NetworkInterfaceHandler.GetActiveInterfaces();
    }

    /// <summary>
    /// The previous state is captured before being overwritten. The server is notified only when
    /// the previous state was not MainMenu, Connecting or TryingConnect, for example from
    /// Connected. As async void, it returns to the caller at that await.
    /// </summary>
    public async void StateDisconnecting()
    {
        Program.Log("State disconnecting");
        var previousState = CurrentState;
        CurrentState = ProgramState.State.Disconnecting;
        ConnectLoadingSpinner.Visibility = Visibility.Visible;
        ConnectButton.Content = Properties.Resources.Disconnecting;
        DisableEverything();
        if (previousState != ProgramState.State.MainMenu && previousState != ProgramState.State.Connecting &&
            previousState != ProgramState.State.TryingConnect)
            await ApiComm.ClientActionDisconnectAsync();
    }

    /// <summary>
    /// Unlike the other State* methods, this leaves CurrentState unchanged and touches only the
    /// button, the spinner and the two exit combos.
    /// </summary>
    private void StateTryingReconnect()
    {
        ConnectLoadingSpinner.Visibility = Visibility.Visible;
        ConnectButton.Content = Properties.Resources.TryingReconnect;
        ConnectButton.IsEnabled = true;
        OutletChoose.IsEnabled = false;
        OutgoingCombo.IsEnabled = false;
    }

    /// <summary>
    /// Finalizes a connection. It clears the ARP cache, starts the auto-switch managers and sets
    /// the connected UI. It applies secure DNS, sleep, time zone and IPv6 options and logs the
    /// choices. Only then does it set CurrentState to Connected, refresh the subscription, load
    /// ports and notify the server.
    /// </summary>
    public async Task StateConnected()
    {
        Program.Log("State connected");
        Program.Log("State connected. Clearing arp cache");
        // The ARP clear runs on the thread pool and is awaited, which keeps the UI thread
        // responsive.
        await Task.Run(delegate { Cmd.ClearArpCache(); });
        Program.Log("State connected. Checking auto switch address option");
        // A value of -1 means the option is off. Any other value starts the outlet manager.
        if (ProgramState.AutoSwitchAddress != -1)
        {
            OutletHandler.OutletManager();
        }

        Program.Log("State connected. Checking double vpn availability");
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
        {
            Program.Log("State connected. Checking auto switch server option");
            if (ProgramState.AutoSwitchServer != -1)
            {
                Program.Log("Auto switch server enabled");
                ServerHandler.OutgoingServerManager();
            }
        }

        ProgramState.CurrentMainWindow.ShowBalloonConnected();
        ProgramState.CurrentMainWindow.ToolTipCurrentStatusText.Text = Properties.Resources.StatusConnected;
        ProgramState.CurrentMainWindow.ToolTipCurrentOutgoingServer.Visibility = Visibility.Visible;
        ConnectButton.Content = Properties.Resources.Disconnect;
        ConnectButton.IsEnabled = true;
        OutletChoose.IsEnabled = true;
        OutgoingCombo.IsEnabled = true;
        IncomingBorder.IsEnabled = false;
        VPNType.IsEnabled = false;
        ActiveSubscription.IsEnabled = false;
        SimpleProSwitch.IsEnabled = true;
        ProgramState.CurrentMainWindow.ConnectMenu.Visibility = Visibility.Collapsed;
        ProgramState.CurrentMainWindow.DisconnectMenu.Visibility = Visibility.Visible;
        ProgramState.CurrentMainWindow.DisconnectMenu.IsEnabled = true;
        ProgramState.CurrentMainWindow.OutgoingServerMenu.IsEnabled = true;
        ProgramState.CurrentPersonalArea.RefreshSubsTooltipImage.Visibility = Visibility.Visible;
        if (!ProgramState.IsSimpleAppVersion)
        {
            ProgramState.CurrentMainWindow.IncomingServerMenu.IsEnabled = false;
            ProgramState.CurrentMainWindow.OutletMenu.Visibility = Visibility.Visible;
            ProgramState.CurrentMainWindow.OutletMenu.IsEnabled = true;
        }
        else
        {
            ProgramState.CurrentMainWindow.IncomingServerMenu.IsEnabled = false;
        }

        ProgramState.CurrentMainWindow.KillswitchMenu.IsEnabled = true;
        ConnectLoadingSpinner.Visibility = Visibility.Hidden;
        Program.Log("State connected. Checking use secure dns option");
        // Secure DNS applies only to protocols other than OpenVPN (2) and StealthVPN (3). If
        // blocking fails, unblocking is tried: if that also fails, the fatal message is shown,
        // otherwise the plain DNS error.
        if (ProgramState.UseSecureDns && VPNType.SelectedIndex != 2 && VPNType.SelectedIndex != 3)
        {
            Program.Log("State connected. Deleting DNS");
            if (!Wfp.DnsBlockProcedure(VpnState.CurrentVpnInterfaceIndex))
                MessageBox.Show(
                    !Wfp.DnsUnblockProcedure()
                        ? Properties.Resources.MessageBoxWfpDnsBlockFatalError
                        : Properties.Resources.MessageBoxWfpDnsBlockError,
                    Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        Program.Log("State connected. Checking sleep mode option");
        if (ProgramState.DisableSleepActiveVpn)
        {
            SleepModeHandler.DisableSleepMode();
        }

        Program.Log("State connected. Checking time synchronization option");
        if (ProgramState.SynchronizeTimeZone)
        {
            // Uses the exit server's time zone, found through ServersList[OutgoingIndex], which
            // StateMainMenu later returns when needed.
            TimeZoneChange.SetTimeZone(ApiComm.GetById(ApiComm.CurrentSubscriptionData.Servers,
                ServerHandler.ServersList[ServerHandler.OutgoingIndex]).Timezone);
        }

        Program.Log("State connected. Checking disable IPv6 option");
        if (ProgramState.DisableIpv6)
        {
            Logic.Ip.DisableIpv6();
        }

        // SelectedValue is a ServerHandler.ServerData row, because the combos are bound to the
        // ServerData lists.
        ServerHandler.ServerData selectedValue = (ServerHandler.ServerData) IncomingCombo.SelectedValue;
        Program.Log("Current incoming server: " + selectedValue.Host + " " + selectedValue.Name);
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsDoubleVpnAvailable)
        {
            ServerHandler.ServerData outgoingValue = (ServerHandler.ServerData) OutgoingCombo.SelectedValue;
            Program.Log("Current outgoing server: " + outgoingValue.Host + " " + outgoingValue.Name);
        }

        Program.Log("Current outlet: " + OutletChoose.SelectedItem);
        ProgramState.CurrentSettingsArea.LogCurrentSettings();

        // CurrentState becomes Connected only after the options above are applied. Outlet and
        // outgoing handlers check this state to show the spinner.
        CurrentState = ProgramState.State.Connected;
        ProgramState.CurrentMainWindow.TaskbarIcon.Icon = new System.Drawing.Icon(System.Windows.Application
            .GetResourceStream(
                new Uri("pack://application:,,,/JallaLor;component/Images/Ico/JallaLor.ico"))?.Stream ??
            throw new InvalidOperationException());
        await ApiComm.SubscriptionUpdate();

        Program.Log("State connected. Checking port forwarding availability");
        if (ApiComm.CurrentSubscriptionData.TariffPlan.IsPortForwardingAvailable)
        {
            Program.Log("State connected. Start awaiting port list");
            await ApiComm.LoadPortsAsync(ApiComm.CurrentSubscriptionData.Subscription.Id);
            Program.Log("State connected. Stop awaiting port list");
            // The loaded ports are copied into the current subscription. The first time, the port
            // area is built with ShowPorts, and after that it is refreshed through its button's
            // click event.
            ApiComm.CurrentSubscriptionData.Ports = ApiComm.SubscriptionData.Ports;
            if (ApiComm.CurrentSubscriptionData.Ports != null)
            {
                if (!ProgramState.CurrentPortForwardingArea.ShowPortsCalled)
                    ProgramState.CurrentPortForwardingArea.ShowPorts();
                else
                    ProgramState.CurrentPortForwardingArea.RefreshPorts.RaiseEvent(
                        new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        await ApiComm.ClientActionConnectAsync();
    }

    /// <summary>
    /// Locks every control that could start another transition. StateMainMenu and StateConnected
    /// re-enable them, and StateTryingConnect re-enables only the Connect button.
    /// </summary>
    private void DisableEverything()
    {
        Program.Log("Disable everything");
        ConnectButton.IsEnabled = false;
        IncomingBorder.IsEnabled = false;
        VPNType.IsEnabled = false;
        ActiveSubscription.IsEnabled = false;
        OutletChoose.IsEnabled = false;
        OutgoingCombo.IsEnabled = false;
        SimpleProSwitch.IsEnabled = false;
        ProgramState.CurrentMainWindow.ConnectMenu.IsEnabled = false;
        ProgramState.CurrentMainWindow.DisconnectMenu.IsEnabled = false;
        ProgramState.CurrentMainWindow.IncomingServerMenu.IsEnabled = false;
        ProgramState.CurrentMainWindow.OutgoingServerMenu.IsEnabled = false;
        ProgramState.CurrentMainWindow.OutletMenu.IsEnabled = false;
        ProgramState.CurrentMainWindow.KillswitchMenu.IsEnabled = false;
        ProgramState.CurrentPersonalArea.ScrollViewerGrid.IsEnabled = false;
        ProgramState.CurrentPersonalArea.RefreshSubscriptions.IsEnabled = false;
        ProgramState.CurrentSettingsArea.StealthVpnTypeCombo.IsEnabled = false;
    }

    /// <summary>
    /// Each wrapper blocks the calling thread until the state method has run on the UI thread.
    /// </summary>
    internal void StateMainMenuInvoke()
    {
        this.Dispatcher.Invoke((Action) StateMainMenu);
    }

    internal void StateConnectingInvoke()
    {
        this.Dispatcher.Invoke((Action) StateConnecting);
    }

    internal void StateTryingConnectInvoke()
    {
        this.Dispatcher.Invoke((Action) StateTryingConnect);
    }

    /// <summary>
    /// StateDisconnecting is async void, so Invoke returns once it reaches its first await, not
    /// when the server has been notified.
    /// </summary>
    internal void StateDisconnectingInvoke()
    {
        this.Dispatcher.Invoke((Action) StateDisconnecting);
    }

    internal void StateTryingReconnectInvoke()
    {
        this.Dispatcher.Invoke((Action) StateTryingReconnect);
    }

    internal void StateConnectedInvoke()
    {
        // The async lambda becomes an async void Action. Invoke returns at StateConnected's first
        // await, the rest continues later on the UI thread, and any exception goes to the
        // dispatcher instead of the caller.
        this.Dispatcher.Invoke((Action) (async () => await StateConnected()));
    }

    internal void GeolocationInvoke()
    {
        this.Dispatcher.Invoke((Action) (() => ShowClientGeolocationData(0)));
    }

    private void SimpleProSwitch_Click(object sender, RoutedEventArgs e)
    {
        Program.Log("From pro to simple switcher clicked");
        // IsChecked is a bool?, so only true switches to pro. Both false and null switch to
        // simple.
        if (SimpleProSwitch.IsChecked == true)
        {
            Program.Log("Current app is pro");
            ProgramState.IsSimpleAppVersion = false;
            VisibleAllToPro();
        }
        else
        {
            Program.Log("Current app is simple");
            ProgramState.IsSimpleAppVersion = true;
            HideAllToSimple();
        }
    }

    /// <summary>
    /// Fades out the protocol and outlet panels, rebuilds the tray submenus, which stay empty in
    /// simple mode, and hides the tray outlet menu.
    /// </summary>
    public void HideAllToSimple()
    {
        Program.Log("Changing visibility of ip address and vpn type to Hidden");
        FadeOutAnim(this.VpnTypeStackPanel);
        FadeOutAnim(this.OutletStackPanel);
        ShowOutletsTray();
        ProgramState.CurrentMainWindow.OutletMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fades the two panels back in, rebuilds the tray submenus, and then runs BrushOutlet so the
    /// highlight lands on the new items. needToChangeVpnType lets the fade completion reset the
    /// protocol to index 2.
    /// </summary>
    public void VisibleAllToPro(bool needToChangeVpnType = true)
    {
        Program.Log("Changing visibility of ip address and vpn type to Visible");
        FadeInAnim(this.VpnTypeStackPanel, needToChangeVpnType);
        FadeInAnim(this.OutletStackPanel, needToChangeVpnType);
        ShowOutletsTray();
        BrushOutlet();
        ProgramState.CurrentMainWindow.OutletMenu.Visibility = Visibility.Visible;
        ProgramState.CurrentMainWindow.OutletMenu.IsEnabled = true;
    }

    private void FadeOutAnim(StackPanel whatYouNeedToHide)
    {
        // Both combos get the hiding style now. FadeInAnim restores DefaultComboBoxStyle when its
        // animation completes.
        OutletChoose.Style = (Style) this.FindResource("ComboBoxForHiding");
        VPNType.Style = (Style) this.FindResource("ComboBoxForHiding");
        whatYouNeedToHide.IsEnabled = false;
        SimpleProSwitch.IsEnabled = false;
        // The switch stays disabled for the 100 ms fade. Its completion re-enables the switch,
        // hides the panel, and resets the protocol to index 2 in MainMenu. Each of the two calls
        // per switch runs its own completion.
        DoubleAnimation animation = new DoubleAnimation()
        {
            To = 0.0,
            From = 1.0,
            Duration = TimeSpan.FromMilliseconds(100.0),
            EasingFunction = new QuadraticEase()
        };
        Storyboard storyboard = new Storyboard()
        {
            Children = {animation}
        };
        storyboard.Completed += (o, e) =>
        {
            whatYouNeedToHide.Visibility = Visibility.Hidden;
            SimpleProSwitch.IsEnabled = true;
            if (CurrentState == ProgramState.State.MainMenu) VPNType.SelectedIndex = 2;
        };
        // The storyboard targets the panel's Opacity, so its single DoubleAnimation drives that
        // property from 1 to 0.
        Storyboard.SetTarget(storyboard, whatYouNeedToHide);
        Storyboard.SetTargetProperty(storyboard,
            new PropertyPath(UIElement.OpacityProperty));
        storyboard.Begin();
    }

    /// <summary>
    /// The element is made visible before the animation starts, so the opacity rise from 0 to 1 can
    /// be seen. When the animation completes, it re-enables the element and the switch, restores
    /// the combo styles and resets the protocol to index 2 unless connected.
    /// </summary>
    private void FadeInAnim(UIElement whatYouNeedToResume, bool needForChangeVpnType = true)
    {
        whatYouNeedToResume.Visibility = Visibility.Visible;
        SimpleProSwitch.IsEnabled = false;
        DoubleAnimation animation = new DoubleAnimation()
        {
            To = 1.0,
            From = 0.0,
            Duration = TimeSpan.FromMilliseconds(100.0),
            EasingFunction = new QuadraticEase()
        };
        Storyboard storyboard = new Storyboard()
        {
            Children = {animation}
        };
        storyboard.Completed += (o, e) =>
        {
            whatYouNeedToResume.IsEnabled = true;
            SimpleProSwitch.IsEnabled = true;
            // When connected, the protocol is kept, because changing it would not match the active
            // tunnel's state.
            if (needForChangeVpnType && CurrentState != ProgramState.State.Connected)
                VPNType.SelectedIndex = 2;
            OutletChoose.Style = (Style) this.FindResource("DefaultComboBoxStyle");
            VPNType.Style = (Style) this.FindResource("DefaultComboBoxStyle");
        };
        Storyboard.SetTarget(storyboard, whatYouNeedToResume);
        Storyboard.SetTargetProperty(storyboard,
            new PropertyPath(UIElement.OpacityProperty));
        storyboard.Begin();
    }
}
