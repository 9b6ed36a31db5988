/*
 * Server host and login credentials that RasVpnConnector requires for every RAS protocol it
 * supports.
 */
namespace JallaLor.Core.Vpn
{
    public class PptpL2TpConnectionParams : ConnectionParams
    {
        public string Host { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}
