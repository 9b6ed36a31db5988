/*
 * Static layer between the client's UI and the web API connector. Each method takes
 * Program.JallaLorApi afresh on every attempt, makes one call, stores the result in a static field
 * or flag that callers read after awaiting, and logs failures instead of throwing. Most methods
 * share one retry scheme: up to four attempts with the current connector, then SetBaseUrlHttps
 * rebuilds it from _apiAddress and four more follow. A success also rebuilds the connector. An API
 * error that ApiErrorHandler.HandleApiError accepts ends the retries at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JallaLor.Core.Domain;
using JallaLor.Core.WebApi;
using JallaLor.Properties;
using JallaLor.UserControls;

namespace JallaLor.Logic
{
    public static class ApiComm
    {
        /// <summary>
        /// Set only by LoadClientInfoAsync; a failed load leaves its previous value.
        /// </summary>
        private static Client _client;
        /// <summary>
        /// Null until LoadClientCoordinatesAsync succeeds; a failed load leaves its previous value.
        /// </summary>
        public static JallaLorApiConnector.ClientCoordinatesData Coordinates;

        /// <summary>
        /// Subscription data keyed by subscription id, filled by LoadSubscriptionAsync when
        /// needToAddInSubsList is true.
        /// </summary>
        public static Dictionary<long, JallaLorApiConnector.SubscriptionGetData> SubscriptionsList =
            new Dictionary<long, JallaLorApiConnector.SubscriptionGetData>();
        /// <summary>
        /// The subscription most recently fetched by LoadSubscriptionAsync, replaced on every
        /// successful call. LoadPortsAsync writes its Ports, so it must be non-null by then.
        /// </summary>
        public static JallaLorApiConnector.SubscriptionGetData SubscriptionData;
        public static List<Subscription> Subscriptions;
        /// <summary>
        /// Not assigned in this class. AddPortsAsync and DeletePortAsync change its Ports list, so
        /// it and its Ports must be set before they run.
        /// </summary>
        public static JallaLorApiConnector.SubscriptionGetData CurrentSubscriptionData;
        public static Subscription CurrentSubscription;
        private static JallaLorApiConnector.DataPlansData _tariffPlans;
        /// <summary>
        /// Result flags for methods that return a bare Task. Callers read them after the await, and
        /// each keeps its value until the next call of its method sets it.
        /// </summary>
        public static bool IsWrongPassword = false;
        public static bool IsAddPortSuccessful = false;
        public static bool IsDeletePortSuccessful = false;
        public static bool IsBadRequest = false;
        /// <summary>
        /// Each round makes Retrycount + 1 attempts as currentTry runs from 0 to 3, so a call fails
        /// only after eight attempts in all.
        /// </summary>
        private const int Retrycount = 3;
        /// <summary>
        /// In milliseconds. LoadSubscriptionAsync waits this plus 5000 ms when it is positive, and
        /// waits without a limit otherwise.
        /// </summary>
        public static int LoadSubscriptionTimeout;
        private static string _localAddress;

        /// <summary>
        /// Pairs a value with the text shown for it. ToString gives the text, while equality and
        /// hashing use only the value, so two wrappers of one item with different names are equal.
        /// </summary>
        public class DisplayWrapper<T>
        {
            private T Item { get; }
            private string DisplayName { get; }

            public override string ToString() => DisplayName;

            public DisplayWrapper(T item, string displayName)
            {
                Item = item;
                DisplayName = displayName;
            }

            /// <summary>
            /// Item must not be null, as Equals and GetHashCode call its methods.
            /// </summary>
            public override bool Equals(object obj) => !(obj is DisplayWrapper<T> item) ? false : Item.Equals(item.Item);
            public override int GetHashCode() => Item.GetHashCode();
        }

        private static string _apiMainAddress = "api.tunnel-gateway.example";
        private static string _apiAddress = _apiMainAddress;
        public static string ApiAltAddress;

        /// <summary>
        /// Resolves the API host and takes its first address as the host for later base URLs. The
        /// switch applies only at the next SetBaseUrlHttps; on a DNS failure the host name stays in
        /// use.
        /// </summary>
        public static void GetApiAltAddress()
        {
            try
            {
                var entry = Dns.GetHostEntry(_apiMainAddress);     
                ApiAltAddress = entry.AddressList.FirstOrDefault()?.ToString();
                _apiAddress = ApiAltAddress;
            }
            catch
            {
                _apiAddress = _apiMainAddress;
                Program.Log("Couldn't get API address by name!");
            }
        }

        //The retries of the second round stay on https too: a network that blocks https gets nothing in clear
        private static void SetBaseUrlHttps()
        {
            Program.JallaLorApiConnectionParams = new JallaLorApiConnectionParams(
                new Uri("https://" + _apiAddress + "/api/v1/"),
                Program.JallaLorApi.ConnectionParams.UnsecureLogin(),
                Program.JallaLorApi.ConnectionParams.UnsecurePassword());
            Program.JallaLorApi = new JallaLorApiConnector(Program.JallaLorApiConnectionParams);
        }

        /// <summary>
        /// Trace of a call that never succeeds: attempts run with currentTry 0, 1, 2 and 3 on the
        /// current connector. At 3 the first branch no longer matches, so the connector is rebuilt
        /// and the call restarts as (0, true). After that round's attempt 3, the last branch logs
        /// and stops.
        /// </summary>
        public static async Task ClientLogOutAsync(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("ClientLogOut API request");
                var task = sVpnApi.ClientLogOut("1.1.1");
                // A request still running after 10 s counts as failed: the plain Exception thrown
                // below takes the same retry path as a network error.
                var completedTask = await Task.WhenAny(task, Task.Delay(10000));
                if (completedTask != task) throw new Exception();
                // The task has finished by now; awaiting it rethrows its exception if it failed,
                // which WhenAny alone does not.
                await task;
                Program.Log("ClientLogOut API success");
                // Rebuilt on success too, so a host switched by GetApiAltAddress applies to later
                // calls.
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await ClientLogOutAsync(currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await ClientLogOutAsync(secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await ClientLogOutAsync(currentTry, true);
                }
                else
                {
                    Program.Log("ClientLogOut API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }

        /// <summary>
        /// Fetches the client record into _client and sets IsWrongPassword. It becomes false on
        /// success and true when HandleApiError accepts the API error. It also becomes true after
        /// all eight attempts fail, and then a no-internet message box is shown.
        /// </summary>
        public static async Task LoadClientInfoAsync(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("ClientGet API request");
                _client = await sVpnApi.ClientGetAsync("1.1.1");
                IsWrongPassword = false;
                Program.Log("ClientGet API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                // When HandleApiError returns true the error is final: there is no retry and no
                // connector rebuild.
                if (ex is JallaLorApiException apiEx && ApiErrorHandler.HandleApiError(apiEx))
                {
                    IsWrongPassword = true;
                    Program.Log("ClientGet API error", apiEx);
                    return;
                }

                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await LoadClientInfoAsync(currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await LoadClientInfoAsync(secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await LoadClientInfoAsync(currentTry, true);
                }
                else
                {
                    Program.Log("ClientGet API error", ex);
                    IsWrongPassword = true;
                    MessageBox.Show(Resources.MessageBoxNoInternet, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    SetBaseUrlHttps();
                }
            }
        }

        /// <summary>
        /// A single attempt with no retry and no connector rebuild; a failure is only logged.
        /// </summary>
        public static async Task LoadClientCoordinatesAsync()
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("ClientCoordinates API request");
                Coordinates = await sVpnApi.ClientCoordinatesAsync();
                Program.Log("ClientCoordinates API success");
            }
            catch (Exception e)
            {
                Program.Log("ClientCoordinates API error", e);
            }
        }

        /// <summary>
        /// Returns true when the list loaded. Subscriptions is cleared first, so after a failure
        /// callers see an empty list, or null if it never loaded, rather than the old entries.
        /// </summary>
        public static async Task<bool> LoadAllSubscriptionsAsync(int currentTry = 0, bool secondRound = false)
        {
            Subscriptions?.Clear();
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return false;
            try
            {
                Program.Log("SubscriptionGetAll API request");
                // Replaced by the new list object, which can be null when the reply carries no
                // data.
                Subscriptions = await sVpnApi.SubscriptionGetAllAsync();
                Program.Log("SubscriptionGetAll API success");
                SetBaseUrlHttps();
                return true;
            }
            catch (Exception e)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    return await LoadAllSubscriptionsAsync(currentTry);
                }

                if (!secondRound)
                {
                    SetBaseUrlHttps();
                    return await LoadAllSubscriptionsAsync(secondRound: true);
                }

                if (currentTry < Retrycount)
                {
                    currentTry++;
                    return await LoadAllSubscriptionsAsync(currentTry, true);
                }
                
                Program.Log("SubscriptionGetAll API error", e);
                SetBaseUrlHttps();
                return false;
            }
        }

        /// <summary>
        /// Fetches one subscription into SubscriptionData and, when needToAddInSubsList is true,
        /// into SubscriptionsList under id. Returns false after eight failed attempts; every retry
        /// passes needToAddInSubsList on unchanged.
        /// </summary>
        public static async Task<bool> LoadSubscriptionAsync(long id, int currentTry = 0, bool secondRound = false, bool needToAddInSubsList = true)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return false;
            try
            {
                Program.Log($"SubscriptionGet API request, id:{id}");
                var subsDataTask = sVpnApi.SubscriptionGetAsync(id);
                if (LoadSubscriptionTimeout > 0)
                {
                    // Example: a LoadSubscriptionTimeout of 3000 gives up after 8000 ms, and the
                    // attempt counts as failed.
                    var completedTask = await Task.WhenAny(subsDataTask, Task.Delay(LoadSubscriptionTimeout + 5000));
                    // Result doesn't block, since the task has completed. A faulted task throws
                    // AggregateException here, which the catch retries like any other failure.
                    if (completedTask == subsDataTask) SubscriptionData = subsDataTask.Result;
                    else throw new Exception();
                }
                else
                    SubscriptionData = await subsDataTask;

                if (needToAddInSubsList)
                {
                    Program.Log("Add subscription to subscription list");
                    // Dictionary.Add throws for an id already present, and the catch treats that
                    // as a failed request. A reload of an id already in the list must therefore
                    // pass needToAddInSubsList as false.
                    SubscriptionsList.Add(id, SubscriptionData);
                }
                Program.Log($"SubscriptionGet API success, id:{id}");
                SetBaseUrlHttps();
                return true;
            }
            catch (Exception ex)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    return await LoadSubscriptionAsync(id, currentTry, needToAddInSubsList: needToAddInSubsList);
                }

                if (!secondRound)
                {
                    SetBaseUrlHttps();
                    return await LoadSubscriptionAsync(id, secondRound: true, needToAddInSubsList: needToAddInSubsList);
                }

                if (currentTry < Retrycount)
                {
                    currentTry++;
                    return await LoadSubscriptionAsync(id, currentTry, true, needToAddInSubsList: needToAddInSubsList);
                }
                
                Program.Log($"SubscriptionGet API error, id:{id}", ex);
                SetBaseUrlHttps();
                return false;
            }
        }

        /// <summary>
        /// Sends the selected subscription's outlet, server and VPN interface IPv4 address to the
        /// API. Returns false after eight failed attempts, or at once when HandleApiError accepts
        /// the API error.
        /// </summary>
        public static async Task<bool> SubscriptionUpdate(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return false;

            try
            {
                Program.Log($"SubscriptionUpdate API request, id:{UserControls.PersonalArea.SelectedSubscriptionId}");
                var address = "";
                // Keeps the last IPv4 unicast address of the VPN interface; a null interface
                // throws and goes into the retry path.
                foreach (var ipAddressInfo in VpnState.CurrentVpnInterface.GetIPProperties().UnicastAddresses)
                    if (ipAddressInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        address = ipAddressInfo.Address.ToString();
                // The elements at the selected outlet and incoming-server positions are sent as
                // outletId and serverId; an index out of range throws into the retry path.
                await sVpnApi.SubscriptionUpdateAsync(UserControls.PersonalArea.SelectedSubscriptionId,
                    OutletHandler.OutletsList[OutletHandler.OutletIndex],
                    address, ServerHandler.ServersList[ServerHandler.IncomingIndex]);
                Program.Log($"SubscriptionUpdate API success, id:{UserControls.PersonalArea.SelectedSubscriptionId}, current interface IP: {address}");
                _localAddress = address;
                SetBaseUrlHttps();
                return true;
            }
            catch (Exception ex)
            {
                if (ex is JallaLorApiException apiEx && ApiErrorHandler.HandleApiError(apiEx))
                {
                    Program.Log($"SubscriptionUpdate API error, id:{UserControls.PersonalArea.SelectedSubscriptionId}", apiEx);
                    return false;
                }

                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    return await SubscriptionUpdate(currentTry);
                }

                if (!secondRound)
                {
                    SetBaseUrlHttps();
                    return await SubscriptionUpdate(secondRound: true);
                }

                if (currentTry < Retrycount)
                {
                    currentTry++;
                    return await SubscriptionUpdate(currentTry, true);
                }
                
                Program.Log($"SubscriptionUpdate API error, id:{UserControls.PersonalArea.SelectedSubscriptionId}", ex);
                SetBaseUrlHttps();
                return false;
            }
        }

        /// <summary>
        /// async void, so callers can't await it or see when _tariffPlans is set. Every exception
        /// is caught here, because one escaping an async void method would be raised on the
        /// synchronization context.
        /// </summary>
        private static async void LoadDataPlansAsync()
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("DataPlans API request");
                _tariffPlans = await sVpnApi.DataPlansAsync();
                Program.Log("DataPlans API success");
            }
            catch (Exception e)
            {
                Program.Log("DataPlans API error", e);
            }
        }

        /// <summary>
        /// Reloads the ports of SubscriptionData, which must be non-null; otherwise the
        /// NullReferenceException is retried like a network error. IsBadRequest becomes true only
        /// after all eight attempts fail.
        /// </summary>
        public static async Task LoadPortsAsync(long subscriptionId, int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log($"PortGet API request");
                SubscriptionData.Ports = await sVpnApi.PortGetAsync(subscriptionId);
                Program.Log($"PortGet API success");
                SetBaseUrlHttps();
                IsBadRequest = false;
                
            }
            catch (Exception e)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await LoadPortsAsync(subscriptionId, currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await LoadPortsAsync(subscriptionId, secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await LoadPortsAsync(subscriptionId, currentTry, true);
                }
                else
                {
                    Program.Log($"PortGet API error", e);
                    SetBaseUrlHttps();
                    IsBadRequest = true;
                }
            }
        }

        /// <summary>
        /// The arguments reach PortAddAsync by position in a different order from this signature,
        /// userPort before outletPort there. On success the new port joins
        /// CurrentSubscriptionData.Ports and IsAddPortSuccessful becomes true.
        /// </summary>
        public static async Task AddPortsAsync(long subscriptionId, int outletPort, int userPort, PortService service, PortType type, int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("PortAdd API request");
                var port = await sVpnApi.PortAddAsync(subscriptionId, type, service, userPort, outletPort);
                CurrentSubscriptionData.Ports.Add(port);
                IsAddPortSuccessful = true;
                Program.Log("PortAdd API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                if (ex is JallaLorApiException apiEx && ApiErrorHandler.HandleApiError(apiEx))
                {
                    IsAddPortSuccessful = false;
                    Program.Log("PortAdd API error", apiEx);
                    return;
                }

                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await AddPortsAsync(subscriptionId, outletPort, userPort, service, type, currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await AddPortsAsync(subscriptionId, outletPort, userPort, service, type, secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await AddPortsAsync(subscriptionId, outletPort, userPort, service, type, currentTry, true);
                }
                else
                {
                    IsAddPortSuccessful = false;
                    MessageBox.Show(Resources.MessageBoxNoInternet, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    Program.Log("PortAdd API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }
        /// <summary>
        /// Deletes on the server first and only then removes the entry equal to port from
        /// CurrentSubscriptionData.Ports, so a failed request leaves the local list as it was.
        /// </summary>
        public static async Task DeletePortAsync(Port port, int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("PortDelete API request");
                await sVpnApi.PortDeleteAsync(port.SubscriptionId, port.Id);
                CurrentSubscriptionData.Ports.Remove(port);
                IsDeletePortSuccessful = true;
                Program.Log("PortDelete API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                if (ex is JallaLorApiException apiEx && ApiErrorHandler.HandleApiError(apiEx))
                {
                    IsDeletePortSuccessful = false;
                    Program.Log("PortDelete API error", apiEx);
                    return;
                }

                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await DeletePortAsync(port, currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await DeletePortAsync(port, secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await DeletePortAsync(port, currentTry, true);
                }
                else
                {
                    IsDeletePortSuccessful = false;
                    MessageBox.Show(Resources.MessageBoxNoInternet, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    Program.Log("PortDelete API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }
        
        /// <summary>
        /// Tells the API the client connected, with the same 10 s limit and retry scheme as
        /// ClientLogOutAsync, and logs every failed attempt.
        /// </summary>
        public static async Task ClientActionConnectAsync(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("ClientActionConnect API request");
                var task = sVpnApi.ClientActionConnect("1.1.1");
                var completedTask = await Task.WhenAny(task, Task.Delay(10000));
                if (completedTask != task) throw new Exception();
                await task;
                Program.Log("ClientActionConnect API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                // The attempt number counts within a round, so the second round logs attempts 1 to
                // 4 again.
                Program.Log($"{currentTry + 1} attempt to send request failed. ", ex);
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await ClientActionConnectAsync(currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await ClientActionConnectAsync(secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await ClientActionConnectAsync(currentTry, true);
                }
                else
                {
                    Program.Log("ClientActionConnect API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }

        /// <summary>
        /// Disconnect counterpart of ClientActionConnectAsync; here only the final failure is
        /// logged.
        /// </summary>
        public static async Task ClientActionDisconnectAsync(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("ClientActionDisconnect API request");
                var task = sVpnApi.ClientActionDisconnect("1.1.1");
                var completedTask = await Task.WhenAny(task, Task.Delay(10000));
                if (completedTask != task) throw new Exception();
                await task;
                Program.Log("ClientActionDisconnect API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await ClientActionDisconnectAsync(currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await ClientActionDisconnectAsync(secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await ClientActionDisconnectAsync(currentTry, true);
                }
                else
                {
                    Program.Log("ClientActionDisconnect API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }

        /// <summary>
        /// Stores the reply in ProgramState.StealthPorts; after eight failed attempts that field
        /// keeps its previous value.
        /// </summary>
        public static async Task LoadStealthPortsAsync(int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return;
            try
            {
                Program.Log("StealthPortsGet API request");
                ProgramState.StealthPorts = await sVpnApi.StealthPortsGetAsync();
                Program.Log("StealthPortsGet API success");
                SetBaseUrlHttps();
            }
            catch (Exception ex)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    await LoadStealthPortsAsync(currentTry);
                }
                else if (!secondRound)
                {
                    SetBaseUrlHttps();
                    await LoadStealthPortsAsync(secondRound: true);
                }
                else if (currentTry < Retrycount)
                {
                    currentTry++;
                    await LoadStealthPortsAsync(currentTry, true);
                }
                else
                {
                    Program.Log("StealthPortsGet API error", ex);
                    SetBaseUrlHttps();
                }
            }
        }

        /// <summary>
        /// Returns whether the feedback message and log text reached the API within up to eight
        /// attempts.
        /// </summary>
        public static async Task<bool> FeedbackSendAsync(string message, string log, int currentTry = 0, bool secondRound = false)
        {
            var sVpnApi = Program.JallaLorApi;
            if (sVpnApi is null) return false;
            try
            {
                Program.Log("FeedbackSend API request");
                await sVpnApi.FeedbackSendAsync(message, log);
                Program.Log("FeedbackSend API success");
                SetBaseUrlHttps();
                return true;
            }
            catch (Exception e)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    currentTry++;
                    return await FeedbackSendAsync(message, log, currentTry);
                }

                if (!secondRound)
                {
                    SetBaseUrlHttps();
                    return await FeedbackSendAsync(message, log, secondRound: true);
                }

                if (currentTry < Retrycount)
                {
                    currentTry++;
                    return await FeedbackSendAsync(message, log, currentTry, true);
                }

                Program.Log("FeedbackSend API error", e);
                SetBaseUrlHttps();
                return false;
            }
        }

        /// <summary>
        /// A linear scan that returns the first item whose Id equals id, or null when none does;
        /// items must not be null.
        /// </summary>
        public static T GetById<T>(IList<T> items, long id) where T : CoreObject
        {
            foreach (var item in items)
                if (item.Id == id) return item;

            return null;
        }
    }
}
