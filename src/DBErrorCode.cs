/*
 * Lists kinds of database failure; Unknown is the default zero value.
 */
namespace Ellemex.Framework.GlobalMetadataStore
{
    public enum DBErrorCode
    {
        Unknown,
        FatalError,
        Busy,
        DiskFull,
        CannotCreateGmds
    }
}
