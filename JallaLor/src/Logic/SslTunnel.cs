/*
 * Wraps OpenVPN's StealthVPN traffic in TLS. SslClientStart tries the SSL ports in turn and, once
 * TLS is up, relays one local OpenVPN connection to the server. SslClientStop can be called from
 * another thread or at the end; stopping the listener and socket ends any blocked accept or copy.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JallaLor.Logic
{
    public static class SslTunnel
    {
        //The StealthVPN config points OpenVPN at this local port
        private const int LocalPort = 1194;

        public static bool IsAlive;
        public static bool IsSslProcessing;

        /// <summary>
        /// Checked between ports and after the listener starts, so a stop during setup ends the
        /// loop.
        /// </summary>
        private static bool _isStopped;
        private static TcpClient _server;
        private static TcpListener _listener;

        //Runs on its own thread: tries the SSL ports in turn and relays OpenVPN's connection while the tunnel lives
        public static void SslClientStart(string host)
        {
            IsSslProcessing = true;
            _isStopped = false;
            foreach (var port in ProgramState.StealthPorts.SslPorts)
            {
                if (_isStopped) break;
                try
                {
                    _server = new TcpClient(host, port);
                    var sslStream = new SslStream(_server.GetStream());
                    // The TLS server name comes from the chosen incoming server, while the TCP
                    // connection goes to the host argument.
                    sslStream.AuthenticateAsClient(ApiComm.CurrentSubscriptionData.Servers[ServerHandler.IncomingIndex].Host);
                    _listener = new TcpListener(IPAddress.Loopback, LocalPort);
                    _listener.Start();
                    if (_isStopped) break;
                    IsAlive = true;
                    IsSslProcessing = false;
                    Program.Log("SSL tunnel established on port " + port);

                    // Only one OpenVPN connection is accepted; when either copy direction
                    // finishes, the client is disposed and the tunnel ends.
                    using (var openVpn = _listener.AcceptTcpClient())
                        Task.WaitAny(openVpn.GetStream().CopyToAsync(sslStream), sslStream.CopyToAsync(openVpn.GetStream()));
                }
                catch (Exception e)
                {
                    Program.Log("SSL tunnel error on port " + port, e);
                }

                // After a live tunnel ends no further port is tried; on failure the socket is
                // closed before the next port.
                if (IsAlive) break;
                _server?.Close();
            }

            Program.Log("SSL tunnel closed");
            SslClientStop();
            IsSslProcessing = false;
        }

        public static void SslClientStop()
        {
            _isStopped = true;
            IsAlive = false;
            _listener?.Stop();
            _server?.Close();
        }
    }
}
