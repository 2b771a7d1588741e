/*
 * Transaction titles numbered 1 to 3; the zero default names none.
 */
namespace RbaLib.RamMsrDevice.Command.UI
{
    internal enum Title
    {
        Sale = 1,
        Refund = 2,
        Reversal = 3,
    }
}
