/*
 * Runs the sign-in dialog. On initialization it selects the language entry matching
 * Program.Language. If the exe config's connectionStrings section is protected, it unprotects it
 * and prefills the username and password. Login_Click locks the inputs, stores the typed
 * credentials, passes them to Program and starts a LoginHandler; Enter in a text box goes through
 * the same path. Changing the language combo updates Program.Language, the UI culture and the
 * visible texts. Closing before IsLoginEnded is set asks for confirmation, and on Yes it deletes
 * the RAS entries and shuts the application down.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using JallaLor.Logic;
using JallaLor.Styles;
using AppLanguage = JallaLor.Core.Domain.Language;

namespace JallaLor.Windows
{
    /// <summary>
    ///     Логика взаимодействия для LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow
    {
        /// <summary>
        /// Holds the last credentials submitted through Login_Click, together with Password.
        /// </summary>
        public string Login;
        public string Password;
        /// <summary>
        /// Static, so every LoginWindow shares it; while it is true, the Enter key does not start a
        /// login.
        /// </summary>
        public static bool IsLogin;
        private readonly bool _isLogoutPressed;
        /// <summary>
        /// When true, LoginWindow_Closing lets the window close without the confirmation prompt or
        /// shutdown.
        /// </summary>
        public bool IsLoginEnded;

        public LoginWindow(bool isLogoutPressed = false)
        {
            // Connects Program's log event to LogBuilder so that lines logged from here on reach
            // it.
            Program.LogLineAdded += LogBuilder.LogLineAdded;
            _isLogoutPressed = isLogoutPressed;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Attached before InitializeComponent because loading the XAML raises Initialized, and
            // the handler then sees the controls already created.
            Initialized += LoginWindow_Initialized;
            InitializeComponent();
        }

        private void LoginWindow_Initialized(object sender, EventArgs e)
        {
            Program.Log("Start login initialized");
            // The combo order is Russian 0, English 1, Chinese 2; an unknown language falls back
            // to English.
            switch (Program.Language)
            {
                case AppLanguage.English:
                    LanguageChange.SelectedIndex = 1;
                    break;
                case AppLanguage.Russian:
                    LanguageChange.SelectedIndex = 0;
                    break;
                case AppLanguage.Chinese:
                    LanguageChange.SelectedIndex = 2;
                    break;
                default:
                    LanguageChange.SelectedIndex = 1;
                    break;
            }

            var connectionStringsSection = (ConnectionStringsSection)ConfigurationManager
                .OpenExeConfiguration(ConfigurationUserLevel.None)
                .GetSection("connectionStrings");
            // Credentials are prefilled only when the section is protected. The section must then
            // contain username and password entries, because a missing name makes the indexer
            // return null and reading ConnectionString throws.
            if (connectionStringsSection.SectionInformation.IsProtected)
            {
                // Unprotecting changes only the loaded configuration object; this method does not
                // save it back.
                connectionStringsSection.SectionInformation.UnprotectSection();
                LoginBox.Text = connectionStringsSection.ConnectionStrings["username"].ConnectionString;
                PasswordBox.Password = connectionStringsSection.ConnectionStrings["password"].ConnectionString;
                // The checkbox is ticked to match the prefilled values.
                SaveCredentials.IsChecked = true;
            }
            Program.Log("End login initialized");
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Login button clicked");
            // Every input is disabled before the attempt starts, and this method never re-enables
            // any of them.
            LoginButton.IsEnabled = false;
            ForgotPasswordText.IsEnabled = false;
            SignUp.IsEnabled = false;
            LanguageChange.IsEnabled = false;
            SaveCredentials.IsEnabled = false;
            CheckUpdates.IsEnabled = false;
            Login = LoginBox.Text;
            Password = PasswordBox.Password;
            // The credentials are handed to Program before the LoginHandler is created and
            // TryLogin is called.
            Program.SetJallaLorApiLogin(Login, Password);

            var loginHandler = new LoginHandler(true, this);
            loginHandler.TryLogin();
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Sign up button clicked");
            Process.Start("https://www.vpnvendor.example");
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Forgot password button clicked");
            // Opens the recovery page for the current language; an unknown language gets the
            // English page.
            switch (Program.Language)
            {
                case AppLanguage.Russian:
                    Process.Start("https://www.vpnvendor.example/rus/users/recover");
                    break;
                case AppLanguage.English:
                    Process.Start("https://www.vpnvendor.example/eng/users/recover");
                    break;
                case AppLanguage.Chinese:
                    Process.Start("https://www.vpnvendor.example/chi/users/recover");
                    break;
                default:
                    Process.Start("https://www.vpnvendor.example/eng/users/recover");
                    break;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is handled; every other key passes through untouched.
            if (e.Key != Key.Return) return;
            Program.Log("Enter key pressed");
            // Enter is ignored while the static IsLogin flag is set.
            if (IsLogin) return;
            // If either field is empty, a warning is shown instead of logging in. Otherwise the
            // login button's Click is raised, which runs Login_Click.
            if (LoginBox.Text != "" && PasswordBox.Password != "")
                LoginButton.RaiseEvent(
                    new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            else
                MessageBox.Show(Properties.Resources.MessageBoxEnterUsernamePassword, Properties.Resources.Warning, MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
        }

        private void LanguageChange_SelectionChanged(object sender, EventArgs e)
        {
            Program.Log("Change language selection changed");
            // The index mapping matches LoginWindow_Initialized. Each branch sets Program.Language
            // and the thread's UI culture before ChangeLanguage, so the resource lookups there use
            // the new culture.
            switch (LanguageChange.SelectedIndex)
            {
                case 0:
                    Program.Log("New language is Russian");
                    Program.Language = AppLanguage.Russian;
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                    ChangeLanguage();
                    break;
                case 1:
                    Program.Log("New language is English");
                    Program.Language = AppLanguage.English;
                    // English uses the neutral "en" culture, while Russian and Chinese use
                    // specific cultures.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                    ChangeLanguage();
                    break;
                case 2:
                    Program.Log("New language is Chinese");
                    Program.Language = AppLanguage.Chinese;
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                    ChangeLanguage();
                    break;
                default:
                    Program.Log("New language is English");
                    Program.Language = AppLanguage.English;
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                    ChangeLanguage();
                    break;
            }
        }

        /// <summary>
        /// Each text is set in its own try block, so a failure on one control is swallowed and the
        /// remaining controls are still updated.
        /// </summary>
        private void ChangeLanguage()
        {
            try
            {
                SignUp.Content = Properties.Resources.SignUp;
            }
            catch { }

            try
            {
                ForgotPasswordText.Text = Properties.Resources.ForgotPassword;
            }
            catch { }

            try
            {
                LoginButton.Content = Properties.Resources.Login;
            }
            catch { }

            try
            {
                Credentials.Text = Properties.Resources.Credentials;
            }
            catch { }

            try
            {
                CheckUpdates.Content = Properties.Resources.CheckUpdates;
            }
            catch { }

            try
            {
                // Hints go through the TextBoxEx helper rather than a property on the box itself.
                TextBoxEx.SetHint(LoginBox, Properties.Resources.LoginEmailHint);
            }
            catch { }

            try
            {
                TextBoxEx.SetHint(PasswordBox, Properties.Resources.LoginPasswordHint);
            }
            catch { }
        }


        /// <summary>
        /// Writes the checkbox state to the SaveCredentials app setting and saves the exe config,
        /// treating an unset (null) checkbox as false. The key must already exist in appSettings,
        /// because the indexer does not create it.
        /// </summary>
        public void SaveCredentialsChange()
        {
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (SaveCredentials.IsChecked != null && SaveCredentials.IsChecked.Value)
            {
                configFile.AppSettings.Settings["SaveCredentials"].Value = "true";
                configFile.Save();
            }
            else
            {
                configFile.AppSettings.Settings["SaveCredentials"].Value = "false";
                configFile.Save();
            }
        }

        private void LoginWindow_Closing(object sender, CancelEventArgs e)
        {
            // Once login has ended, the window closes without asking.
            if (IsLoginEnded) return;
            if (MessageBox.Show(Properties.Resources.MessageBoxCloseApp,
                    Properties.Resources.Warning, MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                Program.Log("Deleting JALLALOR connection entries...");
                // On Yes, the RAS entries are removed before the application shuts down.
                Program.Vpn.DeleteRasEntries();

                Program.Log("Shutting down application from login window...");
                Application.Current.Shutdown();
            }
            else
            {
                // Answering No cancels the close and keeps the window open.
                e.Cancel = true;
            }
        }

        public void AppClosingAfterUpdate()
        {
            Program.Log("Shutting down application from login window after update");
            // Killing the process ends it at once, so Closing handlers, including the confirmation
            // prompt, do not run.
            Process.GetCurrentProcess().Kill();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the background moves focus to the language combo and out of the credential
            // boxes.
            LanguageChange.Focus();
        }

        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Check updates button clicked");
            Updater.CheckUpdates(this, null, true);
        }
    }
}
