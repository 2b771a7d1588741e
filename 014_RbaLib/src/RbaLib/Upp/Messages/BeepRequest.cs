/*
 * Encodes beep message 51 as "51." followed by a tone character and then a duration character.
 */
namespace RbaLib.Upp.Messages
{
    using System.Text;
    using RbaLib.Upp.Utilities;
    using MsrLib;

    internal static class BeepRequest
    {
        private const string MessageId = "51.";

        /// <summary>
        /// Each value is the ASCII code of the character sent: 0x30 to 0x33 are '0' to '3'.
        /// </summary>
        public enum BeepTime : int
        {
            Unknown = 0x00,
            Click = 0x30,
            Short = 0x31,
            Long = 0x32,
            Error = 0x33,
        }

        public enum BeepTone : int
        {
            Unknown = 0x00,
            Low = 0x30,
            Middle = 0x31,
            High = 0x32,
            Error = 0x33,
        }
  
        public static byte[] Serialize(Encoding messageEncoding, BeepTone tone, BeepTime time)
        {
            var builder = new ByteArrayBuilder(messageEncoding, MessageId.Length + 2);
            // Tone comes before time, so High tone with Short time gives "51.21". Unknown is not
            // rejected and writes the character with code zero.
            builder.Append(MessageId).Append((char)tone).Append((char)time);
            return builder.ToByteArray();
        }
    }
}
