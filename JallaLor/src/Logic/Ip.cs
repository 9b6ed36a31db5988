/*
 * Holds IP helpers: converting dotted IPv4 text to a number, and switching the IPv6 binding off or
 * on for every network adapter through PowerShell, with IsIpv6Returned tracking whether IPv6 is
 * currently on.
 */
using System.Diagnostics;

namespace JallaLor.Logic
{
    public static class Ip
    {
        public static string IpOnStart;
        /// <summary>
        /// Starts true, since IPv6 is untouched until DisableIpv6 runs.
        /// </summary>
        public static bool IsIpv6Returned = true;

        //a.b.c.d -> a<<24|b<<16|c<<8|d, the host order WFP takes
        public static uint IpToHex(string ip)
        {
            var octets = ip.Split('.');
            return (uint) byte.Parse(octets[0]) << 24 | (uint) byte.Parse(octets[1]) << 16 |
                   (uint) byte.Parse(octets[2]) << 8 | byte.Parse(octets[3]);
        }

        public static void DisableIpv6()
        {
            Program.Log("Disabling IPv6 on network adapters");
            SetIpv6Binding("Disable");
            IsIpv6Returned = false;
        }

        public static void EnableIpv6()
        {
            Program.Log("Returning IPv6 on network adapters");
            SetIpv6Binding("Enable");
            IsIpv6Returned = true;
        }

        /// <summary>
        /// The verb forms Disable-NetAdapterBinding or Enable-NetAdapterBinding for ms_tcpip6 on
        /// every adapter (*). The call blocks until PowerShell exits, and its exit code is not
        /// read.
        /// </summary>
        private static void SetIpv6Binding(string verb)
        {
            var powershell = new Process
            {
                StartInfo =
                {
                    FileName = "powershell",
                    Arguments = "-NoProfile -Command \"" + verb + "-NetAdapterBinding -Name * -ComponentID ms_tcpip6\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            powershell.Start();
            powershell.WaitForExit();
        }
    }
}
