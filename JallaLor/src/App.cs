/*
 * Runs the WPF startup sequence: it picks the UI culture from the saved language or the OS, then
 * takes a named mutex so that a second copy reports an error and shuts down. It then brings the
 * executable's config file up to the key list in _configTemplate, prunes old log files, empties
 * the ovpn log and finishes a pending updater swap from the temp folder, recording the hard-coded
 * version in appSettings. Finally the isFirstRun, SaveCredentials and CheckUpdatesOnStart settings
 * choose one of three paths: the sign-in window, an update check, or an automatic sign-in with the
 * stored credentials. The config must be repaired before it is reopened near the end, because the
 * later steps index appSettings keys that an older file may lack.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using JallaLor.Core.Domain;
using JallaLor.Logic;
using JallaLor.Properties;
using JallaLor.Windows;

namespace JallaLor
{
    /// <inheritdoc cref="Application" />
    public partial class App : Application
    {
        /// <summary>
        /// Проверка на повторный запуск приложения.
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        /// Проверка запуска приложения - IsAppStartup = true, при закрытии - false.
        /// </summary>
        public static bool IsAppStartup;

        /// <summary>
        /// Быстрый запуск приложения при ручном нажатии - false.
        /// </summary>
        public static bool isNotInstantStart;

        /// <value>
        /// Логин пользователя.
        /// </value>
        private string _login;

        /// <value>
        /// Пароль пользователя.
        /// </value>
        private string _password;

        /// <value>
        /// Массив существующих логов.
        /// </value>
        private string[] _logEntries;

        /// <value>
        /// Шаблон конфигурационного файла.
        /// </value>
        private const string _configTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<configuration>\r\n    <startup> \r\n        <supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.8\" />\r\n    </startup>\r\n    <connectionStrings>\r\n      <add name=\"username\" connectionString=\"\"/>\r\n      <add name=\"password\" connectionString=\"\"/>\r\n    </connectionStrings>\r\n    <appSettings>\r\n      <add key=\"SaveCredentials\" value=\"\"/>\r\n      <add key=\"isFirstRun\" value=\"\"/>\r\n      <add key=\"LastSubscriptionId\" value=\"\"/>\r\n      <add key=\"LastLanguage\" value=\"\"/>\r\n      <add key=\"AutoReconnect\" value=\"\"/>\r\n      <add key=\"ConnectOnStart\" value=\"\"/>\r\n      <add key=\"LastProtocol\" value=\"\"/>\r\n      <add key=\"MinimizeOnStart\" value=\"\"/>\r\n      <add key=\"CheckUpdatesOnStart\" value=\"\"/>\r\n      <add key=\"KillSwitch\" value=\"\"/>\r\n      <add key=\"AutoSwitchAddress\" value=\"\"/>\r\n      <add key=\"AutoSwitchServer\" value=\"\"/>\r\n      <add key=\"EnterSleepDisableVpn\" value=\"\"/>\r\n      <add key=\"DisableSleepActiveVpn\" value=\"\"/>\r\n      <add key=\"DisableIpv6\" value=\"\"/>\r\n      <add key=\"SynchronizeTimeZone\" value=\"\"/>\r\n      <add key=\"UseSecureDns\" value=\"\"/>\r\n      <add key=\"OvpnOverTcp\" value=\"\"/>\r\n      <add key=\"AddToWindowsStartup\" value=\"\"/>\r\n      <add key=\"StealthVpnType\" value=\"\"/>\r\n      <add key=\"SimpleAppVersion\" value=\"\"/>\r\n      <add key=\"ApplicationVersion\" value=\"\"/>\r\n    </appSettings>\r\n</configuration>";

        /// <summary>
        /// Обработчик запуска приложения, где создается конфигурационный файл приложения, и происходит авторизация пользователя.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Subscribed first, so any exception that nothing catches later in startup is at least
            // written to the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                // LastLanguage is read straight from the config file beside the assembly, before
                // that file is repaired below. An absent key makes Settings return null, and the
                // .Value access then throws; the catch turns that into the OS-language fallback,
                // and the default case does the same for any value other than the three names.
                switch (ConfigurationManager.OpenExeConfiguration(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\JallaLor.exe").AppSettings.Settings["LastLanguage"].Value)
                {
                    case "English":
                        Program.Language = Language.English;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                        break;
                    case "Russian":
                        Program.Language = Language.Russian;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                        break;
                    case "Chinese":
                        Program.Language = Language.Chinese;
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
            // Passing initiallyOwned as true takes the named mutex for this process, and
            // createdNew is false when another process already holds it. The Mutex is kept in a
            // field, so it stays referenced and held for the life of the app.
            _mutex = new Mutex(true, "JallaLor", out var createdNew);
            if (!createdNew)
            {
                MessageBox.Show(JallaLor.Properties.Resources.MessageBoxProgramAlreadyRunning, JallaLor.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                // InvokeShutdown stops the dispatcher, and the return skips every later step, so
                // the second copy touches neither the config nor the logs.
                Current.Dispatcher.InvokeShutdown();
                return;
            }
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Splitting the template gives one entry per line, and its appSettings keys come in a
            // fixed order. The merge below relies on that order to find which keys follow the
            // file's last one.
            string[] templateLines = _configTemplate.Split(new string[2] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Program.Vpn.DeleteRasEntries();
            if (File.Exists(directoryName + "/JallaLor.exe.Config"))
            {
                List<string> configLines = File.ReadAllLines(directoryName + "/JallaLor.exe.Config").ToList();
                // The loop finds the first line holding an add key and walks forward to the first
                // line after it that has none. It then reads the first quoted string of the line
                // before that, which is the last key's name with its quotes. For example, if the
                // file ends at KillSwitch, every template key from AutoSwitchAddress through
                // ApplicationVersion is inserted at the stop line, before the closing appSettings
                // tag.
                for (int i = 0; i < configLines.Count; i++)
                {
                    if (!configLines[i].Contains("add key"))
                    {
                        continue;
                    }
                    int lineIndex = i;
                    while (lineIndex < configLines.Count)
                    {
                        if (!configLines[lineIndex].Contains("add key"))
                        {
                            Regex regex = new Regex("\"([^\"]*)\"", RegexOptions.IgnoreCase);
                            Match match = regex.Match(configLines[lineIndex - 1]);
                            for (int j = 0; j < templateLines.Length; j++)
                            {
                                // Matching with the quotes included keeps a short name such as
                                // "Server" from matching inside "AutoSwitchServer". If the last
                                // key is ApplicationVersion, the next template line is not a key,
                                // so nothing is inserted. Both outer loops break after this first
                                // key block.
                                if (templateLines[j].Contains(match.ToString()) && templateLines[j + 1].Contains("add key"))
                                {
                                    int templateIndex = j + 1;
                                    while (templateLines[templateIndex].Contains("add key"))
                                    {
                                        // Inserting at lineIndex and then advancing it keeps the new
                                        // keys in template order, and each insertion shifts the
                                        // closing lines down by one.
                                        configLines.Insert(lineIndex, templateLines[templateIndex]);
                                        lineIndex++;
                                        templateIndex++;
                                    }
                                    break;
                                }
                            }
                            break;
                        }
                        lineIndex++;
                    }
                    break;
                }
                // All of configLines is written back even when nothing was inserted.
                File.WriteAllLines(directoryName + "/JallaLor.exe.Config", configLines);
            }
            else
            {
                try
                {
                    // When there is no config file, the full template is written as a new one.
                    File.Create(directoryName + "/JallaLor.exe.Config").Close();
                    File.WriteAllLines(directoryName + "/JallaLor.exe.Config", templateLines);
                }
                catch
                {
                    MessageBox.Show(JallaLor.Properties.Resources.MessageBoxCreatingConfigError, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Current.Dispatcher.InvokeShutdown();
                    return;
                }
            }
            if (!Directory.Exists(directoryName + "\\logs"))
            {
                Directory.CreateDirectory(directoryName + "\\logs");
            }
            else
            {
                _logEntries = Directory.GetFiles(directoryName + "\\logs", "*.txt");
                foreach (string logFile in _logEntries)
                {
                    try
                    {
                        DateTime creationTimeUtc = File.GetCreationTimeUtc(logFile);
                        // Age is measured from the creation time in UTC. A file created 8 days ago
                        // gives 8 > 7 and is removed, while one exactly 7 days old is kept. Errors
                        // on one file are swallowed, so the remaining files are still checked.
                        if ((DateTime.UtcNow - creationTimeUtc).TotalDays > 7.0)
                        {
                            File.Delete(logFile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (File.Exists(directoryName + "\\ovpn\\ovpn.log"))
            {
                // The ovpn log is emptied rather than deleted, so the file stays in place.
                File.WriteAllText(directoryName + "\\ovpn\\ovpn.log", string.Empty);
            }
            // Opens the running executable's config, which the steps above have just brought up to
            // date, so the keys indexed below are present.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (Directory.Exists(directoryName + "\\temp"))
            {
                // A temp folder combined with a stored version that differs from the hard-coded
                // one leads to an update swap. The updater and its three localized resource DLLs
                // are copied over the installed ones, ignoring copy failures; then temp is removed
                // and the new version is saved, so later starts take the other branch.
                if (configuration.AppSettings.Settings["ApplicationVersion"].Value != "1.1.1")
                {
                    try
                    {
                        File.Copy(directoryName + "\\temp\\Updater.exe", directoryName + "\\Updater.exe", overwrite: true);
                        File.Copy(directoryName + "\\temp\\en\\Updater.Resources.dll", directoryName + "\\en\\Updater.Resources.dll", overwrite: true);
                        File.Copy(directoryName + "\\temp\\ru-RU\\Updater.Resources.dll", directoryName + "\\ru-RU\\Updater.Resources.dll", overwrite: true);
                        File.Copy(directoryName + "\\temp\\zh-CN\\Updater.Resources.dll", directoryName + "\\zh-CN\\Updater.Resources.dll", overwrite: true);
                    }
                    catch
                    {
                    }
                    Directory.Delete(directoryName + "\\temp", recursive: true);
                    configuration.AppSettings.Settings["ApplicationVersion"].Value = "1.1.1";
                    configuration.Save();
                }
                else
                {
                    // When the version already matches, the leftover temp folder is only removed.
                    Directory.Delete(directoryName + "\\temp", recursive: true);
                }
            }
            else if (configuration.AppSettings.Settings["ApplicationVersion"].Value != "1.1.1")
            {
                // Without a temp folder, the stored version is still set to this build's value.
                configuration.AppSettings.Settings["ApplicationVersion"].Value = "1.1.1";
                configuration.Save();
            }
            // The sign-in path is taken when isFirstRun is "true" or empty, or when
            // SaveCredentials is "false". All comparisons are exact and case-sensitive, so
            // CheckUpdatesOnStart must read "True" with a capital T.
            if (configuration.AppSettings.Settings["isFirstRun"].Value == "true" || configuration.AppSettings.Settings["SaveCredentials"].Value == "false" || configuration.AppSettings.Settings["isFirstRun"].Value == "")
            {
                if (configuration.AppSettings.Settings["CheckUpdatesOnStart"].Value == "True")
                {
                    // isNotInstantStart is set true on this path and false on the
                    // saved-credentials path. The return leaves the next window to the update
                    // check.
                    isNotInstantStart = true;
                    Updater.CheckUpdates(null, this, initial: true);
                    return;
                }
                LoginWindow loginWindow = new LoginWindow(false);
                Current.MainWindow = loginWindow;
                loginWindow.Show();
            }
            else
            {
                // Automatic sign-in needs isFirstRun to be exactly "false" and SaveCredentials
                // exactly "true". Any other pair, for example "false" with an empty
                // SaveCredentials, returns here with no window opened.
                if (!(configuration.AppSettings.Settings["isFirstRun"].Value == "false") || !(configuration.AppSettings.Settings["SaveCredentials"].Value == "true"))
                {
                    return;
                }
                isNotInstantStart = false;
                ConnectionStringsSection connectionStringsSection = (ConnectionStringsSection)configuration.GetSection("connectionStrings");
                // A protected section is decrypted in memory with UnprotectSection before the
                // username and password strings are read; an unprotected one is read as it is.
                if (connectionStringsSection.SectionInformation.IsProtected)
                {
                    connectionStringsSection.SectionInformation.UnprotectSection();
                    _login = connectionStringsSection.ConnectionStrings["username"].ConnectionString;
                    _password = connectionStringsSection.ConnectionStrings["password"].ConnectionString;
                }
                else
                {
                    _login = connectionStringsSection.ConnectionStrings["username"].ConnectionString;
                    _password = connectionStringsSection.ConnectionStrings["password"].ConnectionString;
                }
                Program.SetJallaLorApiLogin(_login, _password);
                // Subscribed before signing in, so that lines logged during the update check or
                // the login reach LogBuilder.
                Program.LogLineAdded += LogBuilder.LogLineAdded;
                // When CheckUpdatesOnStart is "True", the update check runs first. Otherwise
                // LoginHandler tries the credentials set above directly.
                if (configuration.AppSettings.Settings["CheckUpdatesOnStart"].Value == "True")
                {
                    Updater.CheckUpdates(null, this, initial: true);
                }
                else
                {
                    new LoginHandler(fromLoginWindow: false, null, this).TryLogin();
                }
            }
        }

        /// <summary>
        /// Метод определения системного языка локализации языка приложения.
        /// </summary>
        private void SetSystemLanguageCulture()
        {
            // InstalledUICulture is the OS installation's UI language, not the current user's
            // choice. Only the two-letter code is compared, so zh-TW maps to zh-CN and any ru
            // culture maps to ru-RU, while other codes such as de fall back to English.
            string twoLetterISOLanguageName = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            if (!(twoLetterISOLanguageName == "en"))
            {
                if (!(twoLetterISOLanguageName == "ru"))
                {
                    if (twoLetterISOLanguageName == "zh")
                    {
                        Program.Language = Language.Chinese;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                    }
                    else
                    {
                        Program.Language = Language.English;
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                    }
                }
                else
                {
                    Program.Language = Language.Russian;
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                }
            }
            else
            {
                Program.Language = Language.English;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
        }

        /// <summary>
        /// Метод обработки необработанных исключений и их вывода в лог-файл.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The handler only logs; it cannot stop the process from ending. The as cast yields
            // null when the thrown object is not an Exception.
            Program.Log("UNHANDLED EXCEPTION CAUGHT: ", e.ExceptionObject as Exception);
        }
    }
}
