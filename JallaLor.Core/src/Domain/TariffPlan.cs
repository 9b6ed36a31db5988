/*
 * Tariff plan with localized name, visibility flag, switches for PPTP, OpenVPN, concurrent use,
 * double VPN and port forwarding, and a cap on IP changes.
 */
namespace JallaLor.Core.Domain
{
    public class TariffPlan : CoreObject
    {
        public bool IsPublic { get; set; }
        public MultiLingualString Name { get; set; }
        public bool IsPptpAvailable { get; set; }
        public bool IsOpenVpnAvailable { get; set; }
        public bool IsConcurrentAvailable { get; set; }
        public bool IsDoubleVpnAvailable { get; set; }
        public bool IsPortForwardingAvailable { get; set; }
        public int IpChangesMax { get; set; }
    }
}
