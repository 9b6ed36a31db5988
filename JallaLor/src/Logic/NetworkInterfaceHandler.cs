using System.Linq;
using System.Net.NetworkInformation;

namespace JallaLor.Logic
{
    public static class NetworkInterfaceHandler
    {
        public static bool TapExists;

        public static void GetActiveInterfaces(bool checkTap = false)
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in interfaces.Where(i => i.OperationalStatus == OperationalStatus.Up))
                Program.Log("Active interface: " + networkInterface.Name + " (" + networkInterface.Description + ")");

            //A TAP adapter is down until OpenVPN brings it up, so it is looked for among all of them
            if (checkTap)
                TapExists = interfaces.Any(i => i.Description.Contains("TAP-Windows"));
        }
    }
}
