using System;
using System.Threading;
using Renci.SshNet;

namespace JallaLor.Logic
{
    public static class SshTunnel
    {
        //The StealthVPN config points OpenVPN at this local port, forwarded to the same port on the server
        private const uint LocalPort = 1194;

        public static bool IsAlive;
        public static bool IsSshProcessing;
        public static bool KeepAlive;

        //Runs on its own thread: tries the SSH ports in turn and forwards the local port until KeepAlive is cleared
        public static void SshClientStart(string host)
        {
            IsSshProcessing = true;
            KeepAlive = true;
            var subscription = ApiComm.CurrentSubscriptionData.Subscription;
            foreach (var port in ProgramState.StealthPorts.SshPorts)
            {
                try
                {
                    using (var sshClient = new SshClient(host, port, subscription.VpnLogin, subscription.VpnPassword))
                    {
                        sshClient.Connect();
                        var forwardedPort = new ForwardedPortLocal("127.0.0.1", LocalPort, "127.0.0.1", LocalPort);
                        sshClient.AddForwardedPort(forwardedPort);
                        forwardedPort.Start();
                        IsAlive = true;
                        IsSshProcessing = false;
                        Program.Log("SSH tunnel established on port " + port);

                        while (KeepAlive && sshClient.IsConnected)
                            Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    Program.Log("SSH tunnel error on port " + port, e);
                }

                if (IsAlive || !KeepAlive) break;
            }

            Program.Log("SSH tunnel closed");
            IsAlive = false;
            IsSshProcessing = false;
        }
    }
}
