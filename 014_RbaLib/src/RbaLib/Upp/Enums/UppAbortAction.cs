/*
 * Abort behaviours; the zero default selects ForceTimeout, not NoAbort.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppAbortAction
    {
        ForceTimeout = 0,
        NoAbort = 1,
        AbortImmediately = 2,
    }
}
