/*
 * Supported interface languages; values start at 1, so default(Language), which is 0, matches no
 * member.
 */
namespace JallaLor.Core.Domain
{
    public enum Language
    {
        English = 1,
        Russian = 2,
        Chinese = 3,
    }
}
