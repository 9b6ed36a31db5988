/*
 * Billing granularity: charging per day or per minute.
 */
namespace JallaLor.Core.Domain
{
    public enum TarifficationType
    {
        PerDay,
        PerMinute
    }
}
