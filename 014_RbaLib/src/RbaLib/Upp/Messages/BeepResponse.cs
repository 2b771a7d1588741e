/*
 * Parses the four-byte reply to beep message 51: the "51." prefix and one status character. Filter
 * matches the prefix, and Parse throws for null input, a length other than four or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib;
    using MsrLib.Logging;
    using Utilities;

    internal class BeepResponse : UppMessage
    {
        public enum BeepStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            MessageError = 0x31,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("51.");
        private const int RequiredSize = 4;

        public BeepStatus Status { get; private set; }

        public BeepResponse(BeepStatus status)
            :
            base(UppMessageId.Beep)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BeepResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Beep response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 51.");
            }

            // Byte 3 is the status character, so "51.1" yields MessageError. An unmapped value is
            // logged at error level and returned as Unknown.
            var beepStatus = Utils.GetEnumValue((BeepStatus)data[3]);
            if (beepStatus == BeepStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Error, "Unknown beep status: {0}", (char)data[3]);
            }

            return new BeepResponse(beepStatus);
        }
    }
}
