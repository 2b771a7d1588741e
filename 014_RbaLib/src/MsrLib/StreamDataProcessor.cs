/*
 * Delegate that takes a slice of a byte buffer (offset, count) and returns a bool.
 */
using MsrLib.Logging;

namespace MsrLib {
    internal delegate bool StreamDataProcessor(byte[] buffer, int offset, int count);

}
