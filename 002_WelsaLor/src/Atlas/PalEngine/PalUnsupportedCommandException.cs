/*
 * Abort exception for a command the device cannot run or whose arguments are invalid; the
 * parameterless constructor supplies that wording as the message.
 */
namespace Atlas.PalEngine
{
    public class PalUnsupportedCommandException : PalAbortException
    {
        public PalUnsupportedCommandException()
            : this("The device does not support this type of command, or the command arguments are invalid")
        {
        }

        public PalUnsupportedCommandException(string message)
            : base(message)
        {
        }
    }
}
