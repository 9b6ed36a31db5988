/*
 * Signs the user in by loading client info from the API, then all subscriptions and the details of
 * each unexpired one. On success it opens the main window and closes the sign-in window if there
 * is one. On failure it either re-enables the sign-in window's controls or, on the automatic
 * sign-in, opens a new sign-in window. LoginWindow.IsLogin is set for the duration of the attempt.
 * Credentials are written to the exe config only for sign-ins from the window, and they are
 * encrypted with DPAPI when saving is chosen.
 */
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using JallaLor.Core.WebApi;
using JallaLor.Properties;
using JallaLor.Windows;

namespace JallaLor.Logic
{
    public class LoginHandler
    {
        //true when signing in from the sign-in window, false on the automatic sign-in
        private readonly bool _fromLoginWindow;
        /// <summary>
        /// SaveCredentials reads this window, so it has to be set whenever _fromLoginWindow is
        /// true.
        /// </summary>
        private readonly LoginWindow _loginWindow;

        public LoginHandler(bool fromLoginWindow, LoginWindow loginWindow, App app = null)
        {
            _fromLoginWindow = fromLoginWindow;
            _loginWindow = loginWindow;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; the outcome shows only through the
        /// windows it opens or re-enables.
        /// </summary>
        public async void TryLogin()
        {
            Program.Log("Trying to log in");
            LoginWindow.IsLogin = true;
            await ApiComm.LoadClientInfoAsync();
            // A wrong password skips the subscription load and goes straight to the failure path.
            if (!ApiComm.IsWrongPassword)
            {
                if (await LoadSubscriptionsAsync())
                {
                    Program.Log("Login succeeded");
                    if (_fromLoginWindow) SaveCredentials();
                    var mainWindow = new MainWindow();
                    // The new window becomes Application.Current.MainWindow before the sign-in
                    // window closes.
                    Application.Current.MainWindow = mainWindow;
                    mainWindow.Show();
                    LoginWindow.IsLogin = false;
                    if (_loginWindow == null) return;
                    // IsLoginEnded is set before Close, so the window's closing code can read it.
                    _loginWindow.IsLoginEnded = true;
                    _loginWindow.Close();
                    return;
                }

                MessageBox.Show(Resources.MessageBoxBadLoadingSubscriptions, Resources.Error, MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            Program.Log("Login failed");
            LoginWindow.IsLogin = false;
            if (_loginWindow != null)
            {
                // The controls are re-enabled so the user can try again.
                _loginWindow.LoginButton.IsEnabled = true;
                _loginWindow.ForgotPasswordText.IsEnabled = true;
                _loginWindow.SignUp.IsEnabled = true;
                _loginWindow.LanguageChange.IsEnabled = true;
                _loginWindow.SaveCredentials.IsEnabled = true;
                _loginWindow.CheckUpdates.IsEnabled = true;
                return;
            }

            //LoginWindow subscribes the log again
            Program.LogLineAdded -= LogBuilder.LogLineAdded;
            var loginWindow = new LoginWindow();
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
        }

        private static async Task<bool> LoadSubscriptionsAsync()
        {
            // The list is emptied first, so only entries from this load remain in it.
            ApiComm.SubscriptionsList.Clear();
            if (!await ApiComm.LoadAllSubscriptionsAsync()) return false;

            // Details of all unexpired subscriptions load concurrently, and a single false result
            // fails the whole sign-in. With none unexpired, WhenAll yields an empty array and the
            // load succeeds.
            var results = await Task.WhenAll(ApiComm.Subscriptions.Where(subscription => !subscription.IsExpired)
                .Select(subscription => ApiComm.LoadSubscriptionAsync(subscription.Id)));
            if (results.Contains(false)) return false;

            // ToList and ToDictionary build new collections, so these Old snapshots are unaffected
            // when ApiComm's lists are cleared later.
            SubscriptionHandler.SubscriptionsOld = ApiComm.Subscriptions.ToList();
            SubscriptionHandler.SubscriptionsListOld = ApiComm.SubscriptionsList.ToDictionary(entry => entry.Key, entry => entry.Value);
            //PersonalArea sets the chosen subscription; until then the areas read an empty one
            ApiComm.CurrentSubscriptionData = new JallaLorApiConnector.SubscriptionGetData();
            return true;
        }

        private void SaveCredentials()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ConnectionStringsSection) config.GetSection("connectionStrings");
            var save = _loginWindow.SaveCredentials.IsChecked == true;
            // When saving is off, both strings are blanked and the section is unprotected, so
            // nothing stays stored.
            section.ConnectionStrings["username"].ConnectionString = save ? _loginWindow.Login : "";
            section.ConnectionStrings["password"].ConnectionString = save ? _loginWindow.Password : "";
            if (save)
                section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
            else if (section.SectionInformation.IsProtected)
                section.SectionInformation.UnprotectSection();
            // isFirstRun is written in the same Save, and its key has to exist in appSettings.
            config.AppSettings.Settings["isFirstRun"].Value = "false";
            config.Save();
            _loginWindow.SaveCredentialsChange();
        }
    }
}
