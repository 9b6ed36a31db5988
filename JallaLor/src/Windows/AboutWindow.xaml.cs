/*
 * Shows the About dialog: it fills in the version text, places itself in the middle of the primary
 * screen, opens a web site when the link is clicked and closes on OK, logging each step through
 * Program.Log.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace JallaLor.Windows
{
    /// <summary>
    ///     Логика взаимодействия для AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            Program.Log("Start about window initialize");
            InitializeComponent();
            Program.Log("Stop about window initialize");
            // The version shown is the localized Version resource followed by a fixed number; it
            // is not read from the assembly.
            AboutVersion.Text = Properties.Resources.Version + " 1.1.1";
            CenterOnScreen();
        }

        private void CenterOnScreen()
        {
            Program.Log("Set about window in center on screen");
            var desktopWidth = SystemParameters.PrimaryScreenWidth;
            var desktopHeight = SystemParameters.PrimaryScreenHeight;
            var windowWidth = Width;
            var windowHeight = Height;
            // Example: on a 1920-wide screen a 400-wide window gets Left = 960 - 200 = 760.
            Left = desktopWidth / 2 - windowWidth / 2;
            Top = desktopHeight / 2 - windowHeight / 2;
        }

        private void SiteLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Program.Log("Site link clicked");
            Process.Start("https://www.vpnvendor.example");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("OK button clicked");
            Close();
        }
    }
}
