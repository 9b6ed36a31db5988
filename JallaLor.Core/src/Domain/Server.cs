/*
 * VPN server record with host, country, localized name, map coordinates, active flag, whole-number
 * time zone and external IP address.
 */
namespace JallaLor.Core.Domain
{
    public class Server : CoreObject
    {
        public string Host { get; set; }
        public string Country { get; set; }
        public MultiLingualString Name { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsActive { get; set; }
        public int Timezone { get; set; }
        public string ExternalIp { get; set; }
    }
}
