using System.IO;
using System.Text;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Reads and writes the messages of a Micros SIM interface (ISL) connection. A message is
    /// SOH, the workstation id, STX, FS, the header (sequence and event name, e.g. " ISLPAY2"), FS,
    /// the FS-separated fields, ETX, then EOT. Receive returns the message from SOH through ETX as
    /// text (what ConvertEx.ConvertMicrosMessageToVoid reads); Send writes a reply and ends it with
    /// EOT. Bytes outside a message are skipped.
    /// </summary>
    internal class SimphonyHelper
    {
        private const byte SOH = 0x01;
        private const byte ETX = 0x03;
        private const byte EOT = 0x04;

        private readonly Stream _stream;
        private readonly LogEntry _entry;

        public SimphonyHelper(Stream stream, LogEntry entry)
        {
            _stream = stream;
            _entry = entry;
        }

        /// <summary>
        /// Returns null when the peer closed the connection before a message began.
        /// </summary>
        public string Receive()
        {
            int b;
            do
            {
                b = _stream.ReadByte();
                if (b < 0)
                    return null;
            } while (b != SOH);

            var message = new MemoryStream();
            message.WriteByte(SOH);
            for (; ; )
            {
                b = _stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("ISL message ended before EOT");
                if (b == EOT)
                    break;
                message.WriteByte((byte)b);
            }

            // Anything between ETX and EOT (a checksum) is not part of the message.
            byte[] bytes = message.ToArray();
            int end = System.Array.LastIndexOf(bytes, ETX);
            string text = Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end + 1);
            _entry?.LogMessage("IslRequest", text, true);
            return text;
        }

        public void Send(string reply)
        {
            _entry?.LogMessage("IslReply", reply, true);
            byte[] bytes = Encoding.ASCII.GetBytes(reply);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.WriteByte(EOT);
            _stream.Flush();
        }
    }
}
