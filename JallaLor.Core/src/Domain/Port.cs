/*
 * Forwarded port of a subscription, pairing an outlet port with a user port, per service and
 * protocol.
 */
namespace JallaLor.Core.Domain
{
    public class Port : CoreObject
    {
        public long SubscriptionId { get; set; }
        public int OutletPort { get; set; }
        public int UserPort { get; set; }
        public PortService Service { get; set; }
        public PortType Type { get; set; }
    }
}
