/*
 * Lists of port numbers offered for SSH and SSL connections.
 */
using System.Collections.Generic;

namespace JallaLor.Core.Domain
{
    public class StealthPort
    {
        public List<int> SshPorts { get; set; }
        public List<int> SslPorts { get; set; }
    }
}
