/*
 * Currency-conversion markup kinds; the zero default is Unsupported.
 */
namespace RbaLib.RamMsrDevice.Command.UI
{
    internal enum DccMarkupType
    {
        Unsupported,
        Markup,
        AboveECB,
        BelowECB,
    }
}
