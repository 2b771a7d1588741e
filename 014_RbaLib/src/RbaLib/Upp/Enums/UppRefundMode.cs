/*
 * Refund modes; the zero default is Unknown rather than Partial or Full.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppRefundMode
    {
        Unknown = 0,
        Partial = 1,
        Full = 2,
    }
}
