/*
 * Names device buttons by single-bit values, with 16 and 32 unused.
 */
namespace RbaLib.RamMsrDevice.Command.Ecr
{
    internal enum Button
    {
        Cancel = 1,
        Clear = 2,
        Enter = 4,
        Home = 8,
        Previous = 64, // 0x00000040
        Next = 128, // 0x00000080
    }
}
