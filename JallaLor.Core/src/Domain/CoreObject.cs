/*
 * Base type giving domain records the long Id that other records reference.
 */
namespace JallaLor.Core.Domain
{
    public class CoreObject
    {
        public long Id { get; set; }
    }
}
