/*
 * Account kinds numbered 0 to 4, so Checking is the zero default.
 */
namespace RbaLib.Ram
{
    internal enum AccountTypes
    {
        Checking,
        Savings,
        Credit,
        Debit,
        Unknown,
    }
}
