/*
 * Debit preferences; the zero default is NoPreference, and Unknown is -1.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppDebitCardPreference
    {
        Unknown = -1,
        NoPreference = 0,
        PreferUsCommonDebit = 1,
        PreferGlobalDebit = 2,
    }
}
