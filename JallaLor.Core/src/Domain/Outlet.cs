/*
 * Exit point address belonging to the server identified by ServerId.
 */
namespace JallaLor.Core.Domain
{
    public class Outlet : CoreObject
    {
        public long ServerId { get; set; }
        public string Address { get; set; }
    }
}
