/*
 * The update window that App opens. On load it asks the API for the update address, downloads
 * that package (a zip holding the install folder's files at its root) with its progress shown, and
 * lays the files into the install folder. Updater.exe and its resource DLLs go under temp\
 * instead, because the running updater can't overwrite itself; JallaLor.exe swaps them in at its
 * next start. Then JallaLor.exe is started and the window closes, which ends the updater.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;

namespace JallaLor.Updater
{
    public partial class MainWindow
    {
        public MainWindow(int language)
        {
            // 0 English, 1 Russian, 2 Chinese: the culture of the window's texts.
            Properties.Resources.Culture = new CultureInfo(new[] { "en", "ru-RU", "zh-CN" }[language]);
            InitializeComponent();
            Title = Properties.Resources.UpdateWindowTitle;
            StatusText.Text = Properties.Resources.UpdateDownloading;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Log("Update window opened");
            string updateUrl = await ApiComm.GetUpdateUrlAsync();
            if (updateUrl == "error")
            {
                Logger.Log("Couldn't get the update address");
                MessageBox.Show(Properties.Resources.MessageBoxSomethingWrongCheckConnection, Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            string packagePath = Path.Combine(Path.GetTempPath(), "JallaLorUpdate.zip");
            Logger.Log("Downloading the update from " + updateUrl);
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += (s, args) => DownloadProgress.Value = args.ProgressPercentage;
                    await webClient.DownloadFileTaskAsync(updateUrl, packagePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Update download failed", ex);
                MessageBox.Show(Properties.Resources.MessageBoxSomethingWrongCheckConnection, Properties.Resources.MessageBoxTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            StatusText.Text = Properties.Resources.UpdateInstalling;
            Logger.Log("Installing the update into " + Pathfinder.SourcePath);
            using (ZipArchive package = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in package.Entries)
                {
                    // Folder entries have no name; their files create them below.
                    if (entry.Name == "")
                    {
                        continue;
                    }

                    string name = entry.Name.ToLowerInvariant();
                    string target = name == "updater.exe" || name == "updater.resources.dll"
                        ? Path.Combine(Pathfinder.SourcePath, "temp", entry.FullName)
                        : Path.Combine(Pathfinder.SourcePath, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    try
                    {
                        entry.ExtractToFile(target, true);
                    }
                    catch (IOException)
                    {
                        // A DLL this process has loaded (JallaLor.Core, Newtonsoft.Json) can't be
                        // overwritten, but Windows lets it be renamed.
                        File.Delete(target + ".old");
                        File.Move(target, target + ".old");
                        entry.ExtractToFile(target);
                    }
                    Logger.Log("Updated " + entry.FullName);
                }
            }
            File.Delete(packagePath);

            Logger.Log("Update installed, starting JallaLor");
            Process.Start($@"{Pathfinder.SourcePath}\JallaLor.exe");
            Close();
        }
    }
}
