/*
 * Request kinds; Payment is zero, so it is the default.
 */
namespace RbaLib.Upp
{
    internal enum UppRequestType
    {
        Payment,
        CardRead,
    }
}
