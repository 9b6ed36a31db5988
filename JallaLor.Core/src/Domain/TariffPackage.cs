/*
 * Priced option of the plan named by PlanId, with regular and discount price, IP-change and
 * forwarded-port allowances.
 */
namespace JallaLor.Core.Domain
{
    public class TariffPackage : CoreObject
    {
        public long PlanId { get; set; }
        public decimal Price { get; set; }
        public decimal DiscountPrice { get; set; }
        public int IpChangesCount { get; set; }
        public int ForwardedPortsCount { get; set; }
    }
}
