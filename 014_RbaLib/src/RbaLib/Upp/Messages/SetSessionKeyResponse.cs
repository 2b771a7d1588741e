/*
 * Parses the one-character reply to a Set Session Key request into a success flag. Filter matches
 * the "03." prefix through the base helper. Parse requires exactly four bytes: the prefix and one
 * status character.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set session key response.
    /// </summary>
    internal class SetSessionKeyResponse : UppMessage {
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("03.");

        private const int RequiredSize = 4;

        private readonly bool _successful;

        /// <summary>
        /// True if the message was successful, false otherwise.
        /// </summary>
        public bool Successful {
            get { return _successful; }
        }

        public SetSessionKeyResponse(bool successful) : base(UppMessageId.SetSessionKey) {
            _successful = successful;
        }

        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        public static SetSessionKeyResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            // Length is checked before the prefix; any size other than four throws, so trailing
            // data is not tolerated.
            if (data.Length != RequiredSize) {
                throw new ArgumentOutOfRangeException(string.Format("Set session key response must be {0} bytes",
                                                                    RequiredSize));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 03.");

            bool isSuccessful;

            // '0' means success and '1' means failure. Any other status is logged as a warning and
            // also treated as failure, so only framing errors throw.
            switch ((char)data[MsrLib.Constants.StartOfText + 1]) {
                case '0':
                    isSuccessful = true;
                    break;
                case '1':
                    isSuccessful = false;
                    break;
                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unexpected session key status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
                    isSuccessful = false;
                    break;
            }

            return new SetSessionKeyResponse(isSuccessful);
        }
    }
}
