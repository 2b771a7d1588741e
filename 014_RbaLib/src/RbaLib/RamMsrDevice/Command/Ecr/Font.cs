/*
 * Numbers font sizes from 1, Small, up to 4, ExtraLarge.
 */
namespace RbaLib.RamMsrDevice.Command.Ecr
{
    internal enum Font
    {
        Small = 1,
        Medium = 2,
        Large = 3,
        ExtraLarge = 4,
    }
}
