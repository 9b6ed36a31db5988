/*
 * Transport protocol of a forwarded port: TCP or UDP.
 */
namespace JallaLor.Core.Domain
{
    public enum PortType
    {
        Tcp,
        Udp
    }
}
