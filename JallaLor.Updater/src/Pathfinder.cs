/*
 * Works out the game's install directory once, at type initialization, and exposes it as
 * SourcePath. It reads the InstallLocation value from the Windows uninstall registry entry. If
 * that entry is missing, or reading throws, it uses the updater's own folder when JallaLor.exe
 * sits beside it. Failing that, it shows an error box and lets the user pick the executable,
 * returning "fail" if they cancel.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using JallaLor.Updater.Properties;

namespace JallaLor.Updater
{
    internal static class Pathfinder
    {
        /// <summary>
        /// Logger reads this field, so the first log call can trigger this lookup, including any
        /// message boxes and file dialog.
        /// </summary>
        public static readonly string SourcePath = GetSourcePath();

        private static string GetSourcePath()
        {
            var result = "fail";
            // The registry view matches the OS bitness, so a 64-bit Windows reads the 64-bit hive
            // rather than the redirected 32-bit one.
            var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            const string registryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JallaLor";
            try
            {
                using (key = key.OpenSubKey(registryPath))
                {
                    if(key != null)
                        {
                        var installLocation = key.GetValue("InstallLocation");
                        if (installLocation != null)
                        {
                            result = installLocation as string;
                            // Surrounding double quotes are trimmed, since an InstallLocation
                            // value can be stored quoted.
                            result = result?.Trim('"');
                        }
                    }

                    else if (File.Exists($@"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\JallaLor.exe"))
                    {
                        result = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }

                    else
                    {
                        System.Windows.MessageBox.Show(
                            Resources.MessageBoxCouldntFindLocation,
                            Resources.MessageBoxTitleError,
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        // Reached when the uninstall key is absent and no JallaLor.exe lies beside
                        // the updater.
                        result = SearchFilePath();
                    }
                }
            }
            catch
            {
                // Any exception during the registry read falls back the same way as a missing key.
                if (File.Exists($@"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\JallaLor.exe"))
                {
                    result = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        Resources.MessageBoxCouldntFindLocation,
                        Resources.MessageBoxTitleError,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    result = SearchFilePath();
                }
            }

            return result;
        }

        private static string SearchFilePath()
        {
            while (true)
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog()
                    {
                        DefaultExt = ".exe",
                        Filter = "Name file|JallaLor.exe",
                        InitialDirectory = @"C:\Program Files (x86)\"
                    };
                // ShowDialog returns a nullable bool, so both Cancel and null leave the loop and
                // yield "fail".
                if (openFileDialog.ShowDialog() != true) break;
                var filename = openFileDialog.FileName;
                // A wrong pick shows an error and reopens the dialog rather than giving up.
                if (filename.Contains("JallaLor.exe") == false)
                {
                    System.Windows.MessageBox.Show(
                        Resources.MessageBoxSelectedWrongFile,
                        Resources.MessageBoxTitleError,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    continue;
                }
                // Cuts the 13 characters of "\JallaLor.exe", so "C:\Games\JallaLor\JallaLor.exe"
                // gives "C:\Games\JallaLor".
                return filename.Substring(0, filename.Length - 13);
            }
            return "fail";
        }
    }
}
