/*
 * Lists the subscription's forwarded ports in PortsGrid and lets the user add, delete and reload
 * them. ShowPorts rebuilds the grid from ApiComm.CurrentSubscriptionData.Ports. Deleting and
 * refreshing both go through the RefreshPorts button, which reloads the ports from the API before
 * rebuilding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JallaLor.Core.Domain;
using JallaLor.Logic;
using JallaLor.Windows;

namespace JallaLor.UserControls
{
    public partial class PortForwardingArea : UserControl
    {
        //Rows of PortsGrid in use, two a port
        public int RowIndex;
        /// <summary>
        /// Set once ShowPorts has run, even when there were no ports.
        /// </summary>
        public bool ShowPortsCalled;

        public PortForwardingArea()
        {
            InitializeComponent();
        }

        public void ShowPorts()
        {
            Program.Log("Show ports");
            ShowPortsCalled = true;
            // The grid is cleared every time, so ShowPorts can be called again after any change.
            PortsGrid.Children.Clear();
            PortsGrid.RowDefinitions.Clear();
            RowIndex = 0;
            if (ApiComm.CurrentSubscriptionData.Ports == null) return;

            foreach (var port in ApiComm.CurrentSubscriptionData.Ports)
            {
                PortsGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
                PortsGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
                AddCell(new TextBlock {Text = port.OutletPort.ToString()}, 0);
                AddCell(new TextBlock {Text = port.UserPort.ToString()}, 1);
                AddCell(new TextBlock {Text = port.Type == PortType.Tcp ? "TCP" : "UDP"}, 2);
                var deleteButton = new Button {Content = Properties.Resources.Delete, Tag = port};
                deleteButton.Click += DeletePort_Click;
                AddCell(deleteButton, 3);
                var separator = new Separator();
                // Each port takes two rows: its cells on RowIndex and the separator, spanning all
                // four columns, on the row below; the second port starts at row 2.
                Grid.SetRow(separator, RowIndex + 1);
                Grid.SetColumnSpan(separator, 4);
                PortsGrid.Children.Add(separator);
                RowIndex += 2;
            }
        }

        /// <summary>
        /// Places the element on the current RowIndex, so RowIndex must be moved only after all
        /// four cells and the separator are added.
        /// </summary>
        private void AddCell(FrameworkElement element, int column)
        {
            element.Margin = new Thickness(0, 5, 0, 5);
            Grid.SetRow(element, RowIndex);
            Grid.SetColumn(element, column);
            PortsGrid.Children.Add(element);
        }

        private async void DeletePort_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Delete port button clicked");
            ((Button) sender).IsEnabled = false;
            // The button stays disabled; it goes away when the grid is rebuilt.
            await ApiComm.DeletePortAsync((Port) ((Button) sender).Tag);
            if (!ApiComm.IsDeletePortSuccessful)
                MessageBox.Show(Properties.Resources.MessageBoxDeletePortError, Properties.Resources.Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            // Raising Click runs RefreshPorts_Click, so the list is reloaded whether or not the
            // delete succeeded.
            RefreshPorts.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void AddPort_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Add port button clicked");
            AddPort.IsEnabled = false;
            RefreshPorts.IsEnabled = false;
            new AddPortWindow().Show();
        }

        private async void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Refresh ports button clicked");
            await ApiComm.LoadPortsAsync(ApiComm.CurrentSubscriptionData.Subscription.Id);
            // LoadPortsAsync leaves its result in ApiComm.SubscriptionData, which is copied into
            // the current subscription before redrawing.
            ApiComm.CurrentSubscriptionData.Ports = ApiComm.SubscriptionData.Ports;
            ShowPorts();
        }
    }
}
