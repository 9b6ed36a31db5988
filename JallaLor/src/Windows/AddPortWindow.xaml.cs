/*
 * Lets the user add one forwarded port for the current subscription. ApplyButton_Click checks the
 * subscription's port limit and validates both port fields. It then blocks the tray elements,
 * calls ApiComm.AddPortsAsync, and clicks the port forwarding area's refresh button so the list
 * reloads. The window reads and writes shared ProgramState objects (main window, main area, port
 * forwarding area), and these must be set before Apply is pressed. On close it re-enables that
 * area's add and refresh buttons and sets IsClosed.
 */
using System;
using System.Linq;
using System.Windows;
using JallaLor.Core.Domain;
using JallaLor.Logic;

namespace JallaLor.Windows
{
    /// <summary>
    ///     Логика взаимодействия для AddPort.xaml
    /// </summary>
    public partial class AddPortWindow
    {
        /// <summary>
        /// Set to true by the Closed handler, so code holding a reference can tell the window is
        /// gone.
        /// </summary>
        public bool IsClosed;

        public AddPortWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Closed += AddPort_Closed;
            InitializeComponent();
        }

        private void AddPort_Closed(object sender, EventArgs e)
        {
            ((Window)sender).Closed -= AddPort_Closed;
            IsClosed = true;
            // If there is no port forwarding area, there are no buttons to re-enable.
            if (ProgramState.CurrentPortForwardingArea == null) return;
            ProgramState.CurrentPortForwardingArea.AddPort.IsEnabled = true;
            ProgramState.CurrentPortForwardingArea.RefreshPorts.IsEnabled = true;
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Add port apply button clicked");
            ApplyButton.IsEnabled = false;
            // The limit check uses integer division: with ForwardedPortsCount 3 and RowIndex 5, 5
            // / 2 = 2 and 3 > 2 allows the add, while RowIndex 6 gives 3 and is refused.
            if (ApiComm.CurrentSubscriptionData.TariffPackage.ForwardedPortsCount >
                ProgramState.CurrentPortForwardingArea.RowIndex / 2)
            {
                // All(char.IsDigit) rejects signs, spaces and letters. The empty check is needed
                // because All returns true for an empty string.
                if (RemotePortText.Text.All(char.IsDigit) && RemotePortText.Text != "")
                {
                    // TryParse also rejects overflowing input such as "99999999999" and Unicode
                    // digits that IsDigit accepts but int parsing does not. Valid remote ports are
                    // 2049 to 65535.
                    if (!int.TryParse(RemotePortText.Text, out var remotePort) || remotePort < 2049 || remotePort > 65535)
                    {
                        Program.Log("Remote port out of range");
                        MessageBox.Show(Properties.Resources.MessageBoxRemotePortRangeError, Properties.Resources.Information,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        ApplyButton.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.MessageBoxRemotePortRangeError, Properties.Resources.Information,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    ApplyButton.IsEnabled = true;
                    return;
                }

                if (LocalPortText.Text.All(char.IsDigit) && LocalPortText.Text != "")
                {
                    // Local ports may use the whole range 1 to 65535.
                    if (!int.TryParse(LocalPortText.Text, out var localPort) || localPort < 1 || localPort > 65535)
                    {
                        Program.Log("Local port out of range");
                        MessageBox.Show(Properties.Resources.MessageBoxLocalPortRangeError, Properties.Resources.Information,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        ApplyButton.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.MessageBoxLocalPortRangeError, Properties.Resources.Information,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    ApplyButton.IsEnabled = true;
                    return;
                }

                ProgramState.CurrentMainWindow.DisableTrayElements(true, true, true, true, true, true, true, true);

                PortService portService;

                // VPN type indexes 0 and 1 share one port service; any other index maps to
                // OpenVpn.
                if (ProgramState.CurrentMainArea.VPNType.SelectedIndex == 0 ||
                    ProgramState.CurrentMainArea.VPNType.SelectedIndex == 1)
                    portService = PortService.PptpL2Tp;
                else
                    portService = PortService.OpenVpn;

                // Protocol index 0 means TCP; any other index means UDP.
                var connectionProtocol = ProtocolCombo.SelectedIndex == 0 ? PortType.Tcp : PortType.Udp;
                // The int.Parse calls below cannot fail, because both texts already passed
                // TryParse. When the port list is null, no request is sent and an error is shown,
                // but the refresh below still runs.
                if (ApiComm.CurrentSubscriptionData.Ports != null)
                    await ApiComm.AddPortsAsync(ApiComm.CurrentSubscriptionData.Subscription.Id,
                        int.Parse(RemotePortText.Text), int.Parse(LocalPortText.Text), portService, connectionProtocol);
                else
                    MessageBox.Show(Properties.Resources.MessageBoxAddPortError, Properties.Resources.Error, MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                // Raising Click on the area's refresh button reuses that button's handler to
                // reload the port list.
                ProgramState.CurrentPortForwardingArea.RefreshPorts.RaiseEvent
                    (new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            else
            {
                Program.Log("Add port error. Out of subscription limit");
                MessageBox.Show(Properties.Resources.MessageBoxAddPortLimitError, Properties.Resources.Information, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }

            // This is reached from both the add path and the limit-refused path, so
            // EnableTrayElements runs even when nothing was disabled.
            ApplyButton.IsEnabled = true;
            ProgramState.CurrentMainWindow.EnableTrayElements(true, true, true, true, true, true, true, true);
        }

        /// <summary>
        /// Clicking the window background moves focus to the StackPanel and out of the port text
        /// boxes.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            StackPanel.Focus();
        }
    }
}
