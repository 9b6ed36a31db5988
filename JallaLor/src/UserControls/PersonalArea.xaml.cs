/*
 * Builds and rebuilds a list of the user's unexpired subscriptions as rows of radio buttons inside
 * ScrollViewerGrid, or a no-subscriptions message with a logout link when there are none. Checking
 * a radio button makes that subscription current in ApiComm, reorders its outlets and pushes the
 * change to the subscription handler and main area. A refresh reloads every subscription from the
 * API and rebuilds the rows; on any failure it restores the last good snapshot kept in
 * SubscriptionHandler. Rows are appended at _rowIndex, so grid rows and that counter must be reset
 * together before a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using JallaLor.Core.Domain;
using static JallaLor.Core.WebApi.JallaLorApiConnector;
using JallaLor.Logic;
using JallaLor.Properties;
using JallaLor.Windows;

namespace JallaLor.UserControls
{
    public partial class PersonalArea : UserControl
    {
        /// <summary>
        /// Static, so the last checked subscription id is shared by every instance of this control.
        /// </summary>
        public static long SelectedSubscriptionId;
        private static bool _isSubscriptionChanged;
        /// <summary>
        /// Set true once the empty-state view is built and false once the subscription list is
        /// built.
        /// </summary>
        public bool IsNoActiveSubscriptions;
        /// <summary>
        /// Next free grid row; only ShowSubscriptions advances it, so after the empty-state view it
        /// stays 0.
        /// </summary>
        private int _rowIndex;

        /// <summary>
        /// Marshals to the UI thread and raises the refresh button's Click routed event, so code on
        /// other threads can trigger a refresh as if the user had clicked.
        /// </summary>
        internal void RefreshSubscriptionsInvoke()
        {
            Dispatcher.Invoke(() =>
            {
                RefreshSubscriptions.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            });
        }

        /// <summary>
        /// Initialized is subscribed before InitializeComponent, because loading the XAML ends
        /// initialization and raises Initialized; subscribing afterwards would miss it.
        /// </summary>
        public PersonalArea()
        {
            Initialized += PersonalArea_Initialized;
            InitializeComponent();
        }

        private void PersonalArea_Initialized(object sender, EventArgs e)
        {
            // Chooses the view from whatever SubscriptionsList already holds when the control is
            // created.
            if (ApiComm.SubscriptionsList.Count > 0)
                ShowSubscriptions();
            else
                NoActiveSubscriptions();
        }

        private void SubscriptionRadio_Checked(object sender, RoutedEventArgs e)
        {
            Program.Log("Subscription radio button changed");

            // Tag holds the subscription's long id, boxed; it is turned back into a long here and
            // must be a key of SubscriptionsList, or the indexer below throws.
            SelectedSubscriptionId = long.Parse((sender as RadioButton).Tag.ToString());
            _isSubscriptionChanged = true;

            ApiComm.CurrentSubscriptionData = ApiComm.SubscriptionsList[SelectedSubscriptionId];
            ApiComm.CurrentSubscription = ApiComm.SubscriptionsList[SelectedSubscriptionId].Subscription;

            // OrderBy is deferred, so the outlets are sorted by Address each time this sequence is
            // enumerated, not here.
            OutletHandler.OrderedOutletsList =
                ApiComm.CurrentSubscriptionData.Outlets.OrderBy(element => element.Address);

            SubSettingsUpdate();
        }

        /// <summary>
        /// Requires the LastSubscriptionId app setting to exist, since its Value is read without a
        /// null check; an empty value means no saved choice.
        /// </summary>
        private void ShowSubscriptions()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            var doesSubscriptionExist = false;
            var i = 0;
            long highestTariffPlanId = 0;

            // Expired subscriptions get no row, no radio button and no selection.
            foreach (var subscription in ApiComm.Subscriptions)
                if (!subscription.IsExpired)
                {
                    var stackPanelWithRadioButtonAndTextblocks = new StackPanel();
                    var stackPanelForTariffName = new StackPanel();
                    var stackPanelForLogin = new StackPanel();
                    var stackPanelForExpireDate = new StackPanel();
                    var tariffTextBlock = new TextBlock();
                    var loginTextBlock = new TextBlock();
                    var expiredTextBlock = new TextBlock();

                    // Each subscription takes one fixed 70-unit row holding a horizontal panel:
                    // radio button, tariff name, VPN login, then time left.
                    var rdRowDefinitionForElements = new RowDefinition {Height = new GridLength(70)};
                    ScrollViewerGrid.RowDefinitions.Add(rdRowDefinitionForElements);

                    ScrollViewerGrid.Children.Add(stackPanelWithRadioButtonAndTextblocks);
                    Grid.SetRow(stackPanelWithRadioButtonAndTextblocks, _rowIndex);
                    Grid.SetColumn(stackPanelWithRadioButtonAndTextblocks, 0);
                    stackPanelWithRadioButtonAndTextblocks.Orientation = Orientation.Horizontal;

                    var subscriptionRadioButton = new RadioButton
                    {
                        Margin = new Thickness(10, 20, 0, 0),
                        GroupName = "SubGroup",
                        Tag = subscription.Id
                    };
                    // Handler is attached before IsChecked is set below, so checking the button
                    // here already makes that subscription current.
                    subscriptionRadioButton.Checked += SubscriptionRadio_Checked;
                    subscriptionRadioButton.Style = (Style) FindResource("RadioButtonStyle");
                    stackPanelWithRadioButtonAndTextblocks.Children.Add(subscriptionRadioButton);

                    stackPanelWithRadioButtonAndTextblocks.Children.Add(stackPanelForTariffName);

                    stackPanelForTariffName.Width = 100;
                    stackPanelForTariffName.Margin = new Thickness(10, 15, 0, 0);
                    stackPanelForTariffName.Children.Add(tariffTextBlock);
                    tariffTextBlock.Text =
                        Program.GetCurrentLanguageString(
                            ApiComm.SubscriptionsList[subscription.Id].TariffPlan.Name);

                    stackPanelWithRadioButtonAndTextblocks.Children.Add(stackPanelForLogin);

                    stackPanelForLogin.Width = 100;
                    stackPanelForLogin.Margin = new Thickness(10, 15, 0, 0);
                    stackPanelForLogin.Children.Add(loginTextBlock);
                    loginTextBlock.Text = ApiComm.SubscriptionsList[subscription.Id].Subscription.VpnLogin;

                    stackPanelWithRadioButtonAndTextblocks.Children.Add(stackPanelForExpireDate);

                    stackPanelForExpireDate.Margin = new Thickness(10, 15, 0, 0);
                    stackPanelForExpireDate.Children.Add(expiredTextBlock);

                    // Time left is shown in the largest fitting unit, for example 50 hours left
                    // gives Days 2, 5.5 hours gives Hours 5, and 0.5 hours gives Minutes 30.
                    if ((subscription.Expires - DateTime.UtcNow).TotalHours > 0)
                    {
                        if ((subscription.Expires - DateTime.UtcNow).TotalHours > 24)
                        {
                            expiredTextBlock.Text = (subscription.Expires - DateTime.UtcNow).Days + " " + Properties.Resources.Days;
                        }
                        else if ((subscription.Expires - DateTime.UtcNow).TotalHours < 24)
                        {
                            if ((subscription.Expires - DateTime.UtcNow).TotalHours > 1)
                            {
                                expiredTextBlock.Text = (subscription.Expires - DateTime.UtcNow).Hours + " " + Properties.Resources.Hours;
                            }
                            else if ((subscription.Expires - DateTime.UtcNow).TotalMinutes <= 60)
                            {
                                expiredTextBlock.Text = (subscription.Expires - DateTime.UtcNow).Minutes + " " + Properties.Resources.Minutes;
                            }
                        }
                    }
                    else
                    {
                        // Reached when Expires is at or before now but IsExpired was false.
                        expiredTextBlock.Text = "3 " + Properties.Resources.Hours;
                    }

                    _rowIndex++;

                    // The saved subscription wins: once it is checked, doesSubscriptionExist stays
                    // true and later rows skip the tariff comparison.
                    if (config.AppSettings.Settings["LastSubscriptionId"].Value != "" && subscription.Id == long.Parse(config.AppSettings.Settings["LastSubscriptionId"].Value))
                    {
                        doesSubscriptionExist = true;
                        subscriptionRadioButton.IsChecked = true;
                    }

                    // Every IsChecked assignment raises Checked, so each new candidate becomes
                    // current in turn and the last one checked stays selected. With tariff ids 2,
                    // 5, 3 and no saved match, the first row is checked (highest 2), the second
                    // replaces it (5 > 2) and the third is skipped (3 is not > 5).
                    if (!doesSubscriptionExist) //if subscription from settings not found, choosing highest tariffPlanId sub 
                        if (i == 0)
                        {
                            highestTariffPlanId =
                                ApiComm.SubscriptionsList[subscription.Id].TariffPlan.Id;
                            subscriptionRadioButton.IsChecked = true;
                        }
                        else if (ApiComm.SubscriptionsList[subscription.Id].TariffPlan.Id != highestTariffPlanId &&
                                 ApiComm.SubscriptionsList[subscription.Id].TariffPlan.Id > highestTariffPlanId)
                        {
                            highestTariffPlanId = ApiComm.SubscriptionsList[subscription.Id].TariffPlan.Id;
                            subscriptionRadioButton.IsChecked = true;
                        }

                    i++;
                }

            // The list view and the empty-state view pass different flag patterns to the tray.
            ProgramState.CurrentMainWindow.EnableTrayElements(false, false, false, false, false, true, false, true);
            MainWindow.IsMenuDisabled = false;
            IsNoActiveSubscriptions = false;
        }

        /// <summary>
        /// Shows a single 130-unit row with a message, a web link and a logout link; _rowIndex is
        /// not advanced.
        /// </summary>
        private void NoActiveSubscriptions()
        {
            Program.Log("No active subscriptions");

            var stackPanelWithNoActiveSubs = new StackPanel();
            var noActiveSubsTextBlock = new TextBlock();
            var logoutTextBlock = new TextBlock();

            var rdRowDefinitionForElements = new RowDefinition {Height = new GridLength(130)};
            ScrollViewerGrid.RowDefinitions.Add(rdRowDefinitionForElements);

            ScrollViewerGrid.Children.Add(stackPanelWithNoActiveSubs);
            Grid.SetRow(stackPanelWithNoActiveSubs, _rowIndex);
            Grid.SetColumn(stackPanelWithNoActiveSubs, 0);
            stackPanelWithNoActiveSubs.Orientation = Orientation.Vertical;
            stackPanelWithNoActiveSubs.Children.Add(noActiveSubsTextBlock);

            {
                noActiveSubsTextBlock.Margin = new Thickness(10, 15, 0, 0);

                // Requires the NoSubs resource to split on '.' into at least five parts: parts 0
                // and 1 become separate lines, and parts 2 to 4 are joined back with dots as the
                // link text.
                var noSubsText = Properties.Resources.NoSubs.Split('.');
                var jallaLorLink = new Hyperlink(new Run(noSubsText[2].Trim() + "." + noSubsText[3] + "." + noSubsText[4]))
                {
                    NavigateUri = new Uri("https://www.provider.example")
                };
                jallaLorLink.RequestNavigate += JallaLorLink_RequestNavigate;

                // Clears any previous inlines before adding the two text lines and the hyperlink.
                noActiveSubsTextBlock.Inlines.Clear();
                noActiveSubsTextBlock.Inlines.Add(noSubsText[0] + "\n");
                noActiveSubsTextBlock.Inlines.Add(noSubsText[1].Trim() + "\n");
                noActiveSubsTextBlock.Inlines.Add(jallaLorLink);
            }

            stackPanelWithNoActiveSubs.Children.Add(logoutTextBlock);
            {
                logoutTextBlock.Margin = new Thickness(10, 20, 0, 0);
                logoutTextBlock.Text = Properties.Resources.LogOut;
                logoutTextBlock.Style = (Style) FindResource("LinkStyle");
                logoutTextBlock.MouseDown += textLogOut_MouseDown;
            }

            MainWindow.IsMenuDisabled = false;
            ProgramState.CurrentMainWindow.EnableTrayElements(false, false, false, false, false, false, true, true);

            IsNoActiveSubscriptions = true;
        }

        /// <summary>
        /// Builds a synthetic left-button MouseDown with timestamp 0 and raises it on the settings
        /// area's LogOut element, so its own logout handlers run.
        /// </summary>
        private void textLogOut_MouseDown(object sender, RoutedEventArgs e)
        {
            var eventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseDownEvent
            };

            ProgramState.CurrentSettingsArea.LogOut.RaiseEvent(eventArgs);
        }

        /// <summary>
        /// Opens the provider address through Process.Start.
        /// </summary>
        private void JallaLorLink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.provider.example");
        }

        /// <summary>
        /// Refuses to refresh while the kill switch is on; otherwise locks the button, tray items
        /// and menu until the reload is done.
        /// </summary>
        private async void RefreshSubscriptions_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Refresh subscriptions clicked");

            if (!ProgramState.KillSwitch)
            {
                RefreshSubscriptions.IsEnabled = false;
                ProgramState.CurrentMainWindow.DisableTrayElements(false, false, false, false, false, true, false, true);

                MainWindow.IsMenuDisabled = true;

                // Removes the panel on each row from the last down; First throws if a row has no
                // element, and the catch then clears every child.
                if (_rowIndex > 0)
                    try
                    {
                        for (var i = _rowIndex - 1; i >= 0; i--)
                        {
                            var element = ScrollViewerGrid.Children.Cast<UIElement>().First(control => Grid.GetRow(control) == i);
                            ScrollViewerGrid.Children.Remove(element);
                        }
                    }
                    catch
                    {
                        ScrollViewerGrid.Children.Clear();
                    }
                else
                    ScrollViewerGrid.Children.Clear();

                LoadingSubsAnim.Visibility = Visibility.Visible;
                var subscriptionsResult = await ApiComm.LoadAllSubscriptionsAsync();

                if (subscriptionsResult)
                {
                    // The dictionary is emptied before the parallel per-subscription loads, so it
                    // holds only what this refresh loads.
                    ApiComm.SubscriptionsList.Clear();

                    var tasks = new List<Task<bool>>();

                    foreach (var subscription in ApiComm.Subscriptions)
                        if (!subscription.IsExpired)
                            tasks.Add(ApiComm.LoadSubscriptionAsync(subscription.Id));

                    // Loads run concurrently; WhenAll yields one bool per unexpired subscription,
                    // in the order they were added.
                    var subscriptionLoadResults = await Task.WhenAll(tasks);

                    // Rows and the counter are reset together, because ShowSubscriptions appends
                    // rows from _rowIndex.
                    ScrollViewerGrid.RowDefinitions.Clear();
                    _rowIndex = 0;
                    LoadingSubsAnim.Visibility = Visibility.Hidden;

                    // One failed load is enough to discard the whole refresh.
                    if (!subscriptionLoadResults.Contains(false))
                    {
                        if (ApiComm.SubscriptionsList.Count > 0)
                        {
                            // Success stores new collections of the loaded data as the fallback
                            // snapshot; the subscription objects inside are shared, not cloned.
                            SubscriptionHandler.SubscriptionsOld = ApiComm.Subscriptions.ToList();
                            SubscriptionHandler.SubscriptionsListOld = ApiComm.SubscriptionsList.ToDictionary(entry => entry.Key, entry => entry.Value);
                            ShowSubscriptions();
                        }
                        else
                        {
                            NoActiveSubscriptions();
                        }
                    }
                    else
                    {
                        // Restores fresh copies of the snapshot, so later changes to ApiComm's
                        // collections do not alter the snapshot itself.
                        ApiComm.Subscriptions = SubscriptionHandler.SubscriptionsOld.ToList();
                        ApiComm.SubscriptionsList = SubscriptionHandler.SubscriptionsListOld.ToDictionary(entry => entry.Key, entry => entry.Value);
                        ShowSubscriptions();

                        MessageBox.Show(Properties.Resources.MessageBoxBadLoadingSubscriptions, Properties.Resources.Error,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    // After a successful refresh the button is re-enabled only while disconnected;
                    // otherwise it stays disabled and a tooltip image is shown.
                    if (ProgramState.CurrentMainArea.CurrentState == ProgramState.State.Disconnected)
                        RefreshSubscriptions.IsEnabled = true;
                    else
                        RefreshSubsTooltipImage.Visibility = Visibility.Visible;
                }
                else
                {
                    // A failed list load re-enables the button whatever the connection state, then
                    // rebuilds from the snapshot and reports the error.
                    ScrollViewerGrid.RowDefinitions.Clear();
                    _rowIndex = 0;
                    LoadingSubsAnim.Visibility = Visibility.Hidden;
                    RefreshSubscriptions.IsEnabled = true;

                    ApiComm.Subscriptions = SubscriptionHandler.SubscriptionsOld.ToList();
                    ApiComm.SubscriptionsList = SubscriptionHandler.SubscriptionsListOld.ToDictionary(entry => entry.Key, entry => entry.Value);
                    ShowSubscriptions();

                    MessageBox.Show(Properties.Resources.MessageBoxBadLoadingSubscriptions, Properties.Resources.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.MessageBoxSubscriptionRefreshKillSwitch, Properties.Resources.Error, MessageBoxButton.OK,
                    MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Runs the subscription manager first; the main area is told of the change only when the
        /// current subscription has a tariff plan.
        /// </summary>
        private void SubSettingsUpdate()
        {
            SubscriptionHandler.SubscriptionManager();

            if (ApiComm.CurrentSubscriptionData.TariffPlan != null)
                ProgramState.CurrentMainArea.SubscriptionChanged();
        }

        /// <summary>
        /// The tooltip popup opens on mouse down and closes when the pointer leaves.
        /// </summary>
        private void RefreshSubsTooltip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RefreshSubsTooltip.IsOpen = true;
        }

        private void RefreshSubsTooltip_MouseLeave(object sender, MouseEventArgs e)
        {
            RefreshSubsTooltip.IsOpen = false;
        }
    }
}
