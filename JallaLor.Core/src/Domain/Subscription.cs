/*
 * Customer subscription linking a tariff package, entry server and exit outlet by id, with
 * counters, expiry and VPN login.
 */
using System;

namespace JallaLor.Core.Domain
{
    public class Subscription : CoreObject
    {
        public bool IsDemo { get; set; }
        public long TariffPackageId { get; set; }
        public bool IsEnabled { get; set; }
        public int IpChangesCount { get; set; }
        public int PortForwardCount { get; set; }
        public DateTime Expires { get; set; }
        /// <summary>
        /// Stored flag, not derived from Expires, so both must be set to stay consistent.
        /// </summary>
        public bool IsExpired { get; set; }
        public long IncomingServerId { get; set; }
        public long OutgoingOutletId { get; set; }
        public string VpnLogin { get; set; }
        public string VpnPassword { get; set; }
        public string OutgoingServerCountry { get; set; }
        public string OutgoingServerDomain { get; set; }
    }
}
