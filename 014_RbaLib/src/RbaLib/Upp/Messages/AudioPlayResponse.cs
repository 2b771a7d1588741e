/*
 * Parses the terminal's four-byte reply to audio message 72 into a play status. Filter tests for
 * the "72." prefix so the caller can choose this parser. Parse then checks the length and the
 * prefix again before reading the status byte, and throws on null input, a wrong length or a wrong
 * header.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    internal class AudioPlayResponse : UppMessage
    {
        public enum PlayStatus : int
        {
            Unknown = 0,
            Complete = 0x30,
            FilesNotPresent = 0x31,
            MediaListIsEmpty = 0x32,
            Interrupted = 0x33,
            PlayAlreadyInProgress = 0x34,
            InvalidRequest = 0x35,
            AudioNotSupported = 0x39,
        }

        /// <summary>
        /// Three prefix bytes plus one status byte.
        /// </summary>
        private const int RequiredSize = 4;
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("72.");

        public readonly PlayStatus Status;

        public AudioPlayResponse(PlayStatus status) : base(UppMessageId.AudioPlay)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static AudioPlayResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Audio play response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 72.");
            }

            // Byte 3 is a status character, so "72.0" yields 0x30, which is Complete. A result of
            // Unknown is logged at error level with the raw character, and it is still returned
            // rather than thrown.
            var playStatus = Utils.GetEnumValue((PlayStatus)data[3]);
            if (playStatus == PlayStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Error, "Unknown audio play status: {0}", (char)data[3]);
            }

            return new AudioPlayResponse(playStatus);
        }
    }
}
