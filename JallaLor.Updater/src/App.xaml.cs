/*
 * Decides at startup whether to open the update window. Application_Startup first sets the UI
 * culture from the LastLanguage setting in JallaLor.exe's config, falling back to the OS install
 * language, so that every later message box uses localized resource strings. It then uses a named
 * mutex to refuse a second instance. Unless a fixed command-line token is passed,
 * CheckAvailableVersionAndRunUpdater compares the published version string with the local
 * ApplicationVersion. It opens MainWindow only when the two differ and the client is not running,
 * passing along the chosen language index.
 */
using JallaLor.Updater.Properties;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace JallaLor.Updater
{
    public partial class App
    {
        /// <summary>
        /// Kept in a field so the named mutex stays referenced while the updater runs; with
        /// initiallyOwned true, the first instance owns it.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// 0 for English, 1 for Russian, 2 for Chinese; set by the switch or by
        /// SetSystemLanguageCulture and handed to MainWindow.
        /// </summary>
        private int language;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            bool isNewInstance;
            // isNewInstance is false when another process already created the mutex; it is checked
            // only after the culture is set, so the warning appears localized.
            _mutex = new Mutex(true, "Updater", out isNewInstance);

            try
            {
                // A missing config file, or a missing LastLanguage key (the indexer returns null),
                // throws here and lands in the catch, which falls back to the OS language.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\JallaLor.exe");

                switch (configuration.AppSettings.Settings["LastLanguage"].Value)
                {
                    case "English":
                        language = 0;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                        break;
                    case "Russian":
                        language = 1;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                        break;
                    case "Chinese":
                        language = 2;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                        break;

                    default:
                        SetSystemLanguageCulture();
                        break;
                }
            }
            catch
            {
                SetSystemLanguageCulture();
            }
            if (!isNewInstance)
            {
                MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxProgramAlreadyRunning, JallaLor.Updater.Properties.Resources.MessageBoxTitleWarning, MessageBoxButton.OK, MessageBoxImage.Warning);
                _mutex.Dispose();
                // The return stops the version check from running for a duplicate instance.
                Current.Dispatcher.InvokeShutdown();
                return;
            }

            if (Environment.GetCommandLineArgs().Length > 1)
            {
                // When the first argument equals this fixed token, the version check is skipped
                // and the update window opens directly; any other argument behaves like no
                // argument.
                if (Environment.GetCommandLineArgs()[1] == "49444b4641")
                {
                    MainWindow updateWindow = new MainWindow(language);
                    updateWindow.Show();
                }
                else
                {
                    CheckAvailableVersionAndRunUpdater(language);
                }
            }
            else
            {
                CheckAvailableVersionAndRunUpdater(language);
            }
        }

        private void CheckAvailableVersionAndRunUpdater(int language)
        {
            string availableVersionOnServer = "error";
            string currentVersion = "error";

            try
            {
                WebClient webClient = new WebClient();
                // Forces TLS 1.2 before OpenRead; this setting applies process-wide to new
                // connections.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (Stream stream = webClient.OpenRead("https://downloads.example/product.version.2"))
                {
                    // A null stream is turned into an exception so it takes the same
                    // connection-error path.
                    availableVersionOnServer = new StreamReader(stream ?? throw new InvalidOperationException()).ReadToEnd();
                }
            }
            catch
            {
                MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxSomethingWrongCheckConnection, JallaLor.Updater.Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                // Any download failure ends the process at once with exit code 0.
                Environment.Exit(0);
            }

            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\JallaLor.exe");
                currentVersion = configuration.AppSettings.Settings["ApplicationVersion"].Value;
            }
            catch
            {
                MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxCantReadFile, JallaLor.Updater.Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }

            // Exact string equality, without trimming, decides that no update is needed.
            if (availableVersionOnServer == currentVersion)
            {
                MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxVersionIsUpToDate, JallaLor.Updater.Properties.Resources.MessageBoxTitleWarning, MessageBoxButton.OK, MessageBoxImage.Warning);
                Environment.Exit(0);
            }
            else if (availableVersionOnServer == "" || currentVersion == "")
            {
                // Both checks run independently, so both error messages can appear before the
                // exit.
                if (currentVersion == "error" || currentVersion == "")
                {
                    MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxCantReadFile, JallaLor.Updater.Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                if (availableVersionOnServer == "error" || availableVersionOnServer == "")
                {
                    MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxSomethingWrongCheckConnection, JallaLor.Updater.Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Environment.Exit(0);
            }
            else
            {
                // Versions differ, so the update proceeds only when no process named JallaLor is
                // running.
                if (Process.GetProcessesByName("JallaLor").Length == 0)
                {
                    // No running client means the updater was started on its own, so the user must
                    // answer Yes before MainWindow opens.
                    if (MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxUpdateNotFromApp, JallaLor.Updater.Properties.Resources.MessageBoxTitleWarning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        MainWindow updateWindow = new MainWindow(language);
                        updateWindow.Show();
                    }
                    else
                    {
                        Current.Dispatcher.InvokeShutdown();
                    }
                    return;
                }

                // The client is still running, so the user is told to close it and the updater
                // shuts down without updating.
                MessageBox.Show(JallaLor.Updater.Properties.Resources.MessageBoxCloseApplication, JallaLor.Updater.Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Dispatcher.InvokeShutdown();
            }
        }

        private void SetSystemLanguageCulture()
        {
            // Uses the OS installation language rather than the user's UI culture, compared by its
            // two-letter code only.
            string OSculture = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            if (OSculture == "en")
            {
                language = 0;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
            else if (OSculture== "ru")
            {
                language = 1;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
            }
            else if (OSculture == "zh")
            {
                language = 2;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            }
            else
            {
                // Any other language falls back to English, the same index 0 the startup switch
                // uses.
                language = 0;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; if ExceptionObject is not an Exception, null is passed.
            Logger.Log("UNHANDLED EXCEPTION CAUGHT: ", e.ExceptionObject as Exception);
        }
    }
}
