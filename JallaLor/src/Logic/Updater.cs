/*
 * Checks a download server for a new version and offers to start Updater.exe, which ends the app.
 * When given an app, it then continues startup by opening the login window or logging in directly.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows;
using JallaLor.Properties;
using JallaLor.Windows;

namespace JallaLor.Logic
{
    public static class Updater
    {
        //loginWindow is set when asked by the button, app on the start of the application
        public static void CheckUpdates(LoginWindow loginWindow, App app, bool initial)
        {
            Program.Log("Checking updates");
            try
            {
                string availableVersion;
                // This is a process-wide setting: later ServicePointManager connections also use
                // TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var webClient = new WebClient())
                    availableVersion = webClient.DownloadString("https://downloads.example/product.version.2");

                // Any text other than exactly this version string counts as a new version.
                if (availableVersion != "1.1.1")
                {
                    Program.Log("New version is available: " + availableVersion);
                    if (MessageBox.Show(Resources.MessageBoxNewVersionAvailable, Resources.UpdateChecker,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Program.Log("Starting updater");
                        Process.Start(ProgramState.ProgramPath + "\\Updater.exe", "49444b4641");
                        // When called from the login window, that window handles the closing; at
                        // startup there is no window, so the application shuts down.
                        if (loginWindow != null)
                            loginWindow.AppClosingAfterUpdate();
                        else
                            Application.Current.Shutdown();
                        // Returning here skips the startup login below.
                        return;
                    }
                }
                else if (loginWindow != null)
                {
                    MessageBox.Show(Resources.MessageBoxVersionUpToDate, Resources.UpdateChecker, MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Checking updates error", ex);
                // Errors are only shown when the user asked; at startup they are logged and
                // startup goes on.
                if (loginWindow != null)
                    MessageBox.Show(Resources.MessageBoxNoInternet, Resources.Error, MessageBoxButton.OK,
                        MessageBoxImage.Error);
            }

            if (app == null) return;
            // Either the login window is shown, or LoginHandler tries to log in without it.
            if (App.isNotInstantStart)
            {
                var login = new LoginWindow(false);
                Application.Current.MainWindow = login;
                login.Show();
            }
            else
            {
                new LoginHandler(false, null, app).TryLogin();
            }
        }
    }
}
