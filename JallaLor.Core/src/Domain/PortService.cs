/*
 * Service a forwarded port belongs to: PPTP/L2TP or OpenVPN.
 */
namespace JallaLor.Core.Domain
{
    public enum PortService
    {
        PptpL2Tp,
        OpenVpn
    }
}
