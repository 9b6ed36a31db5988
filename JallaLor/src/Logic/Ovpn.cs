/*
 * Runs OpenVPN as a child process for the incoming server and tracks its progress in static flags.
 * StartOvpn picks the server's config from the current subscription, downloads it next to
 * openvpn.exe, resets the flags and starts the process with its output redirected. Each output
 * line is appended to ovpn.log and passed to ReadOvpnLine, which sets the flags from known OpenVPN
 * messages. DisableOvpn kills a process that is still running and waits for it to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace JallaLor.Logic
{
    public static class Ovpn
    {
        /// <summary>
        /// Null until the first StartOvpn; each later start replaces it.
        /// </summary>
        public static Process VpnProcess;
        public static bool IsOvpnActive;
        public static bool IsOvpnCantResolveHost;
        public static bool IsOvpnHandshakeFailed;
        public static bool IsOvpnRestarting;

        //Downloads the incoming server's config and runs OpenVPN with it; false when there is no config to run
        public static bool StartOvpn()
        {
            var ovpnPath = ProgramState.ProgramPath + "\\ovpn";
            var server = ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex];
            // Configs are matched to the server by ServerId; a missing list or no match returns
            // false.
            var config = ApiComm.CurrentSubscriptionData.OpenVpnConfigs?.FirstOrDefault(c => c.ServerId == server.Id);
            if (config == null)
            {
                Program.Log("No OpenVPN config for server " + server.Host);
                return false;
            }

            //StealthVPN's config points OpenVPN at the local end of the tunnel
            var contentUrl = ProgramState.CurrentVpnType == 3 ? config.ContentUrlSsh
                : ProgramState.OvpnOverTcp ? config.ContentUrlTcp : config.ContentUrl;
            // The file keeps the config's own name in a fixed folder, so each download overwrites
            // the earlier copy.
            var configPath = ovpnPath + "\\" + config.FileName;
            try
            {
                using (var webClient = new WebClient())
                    File.WriteAllBytes(configPath, webClient.DownloadData(contentUrl));
            }
            catch (Exception e)
            {
                //A reconnect runs on the config downloaded when connecting
                Program.Log("OpenVPN config download error: " + contentUrl, e);
                // A failed download stops the start only when no earlier copy of the file exists.
                if (!File.Exists(configPath)) return false;
            }

            // The flags are reset before the process starts, so only output from the new run sets
            // them.
            IsOvpnActive = IsOvpnCantResolveHost = IsOvpnHandshakeFailed = IsOvpnRestarting = false;
            VpnProcess = new Process
            {
                StartInfo =
                {
                    FileName = ovpnPath + "\\openvpn.exe",
                    Arguments = "--config \"" + configPath + "\"",
                    WorkingDirectory = ovpnPath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                }
            };
            // The handler runs once per line on a pool thread, and a null Data marks the end of
            // the stream.
            VpnProcess.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                File.AppendAllText(ovpnPath + "\\ovpn.log", e.Data + Environment.NewLine);
                ReadOvpnLine(e.Data);
            };
            Program.Log("Starting OpenVPN with " + config.FileName);
            VpnProcess.Start();
            // BeginOutputReadLine has to follow Start; without it the handler never fires.
            VpnProcess.BeginOutputReadLine();
            return true;
        }

        public static void ReadOvpnLine(string line)
        {
            // Each line sets at most one flag, and the completion line also clears the restart
            // flag.
            if (line.Contains("Initialization Sequence Completed"))
            {
                IsOvpnActive = true;
                IsOvpnRestarting = false;
            }
            else if (line.Contains("TLS handshake failed"))
                IsOvpnHandshakeFailed = true;
            else if (line.Contains("Cannot resolve host address"))
                IsOvpnCantResolveHost = true;
            else if (line.Contains("SIGUSR1[soft") || line.Contains("Restart pause"))
                IsOvpnRestarting = true;
        }

        public static void DisableOvpn()
        {
            // Returns when no process was started or the process has already exited.
            if (VpnProcess == null || VpnProcess.HasExited) return;
            Program.Log("Stopping OpenVPN");
            VpnProcess.Kill();
            VpnProcess.WaitForExit();
        }
    }
}
