/*
 * Transaction types 1 to 5; the zero default is UNKNOWN.
 */
namespace RbaLib.Upp
{
    internal enum UppTransactionType
    {
        UNKNOWN = 0,
        SALE = 1,
        VOID = 2,
        RETURN = 3,
        VOID_RETURN = 4,
        ACCOUNT_VERIFY = 5,
    }
}
