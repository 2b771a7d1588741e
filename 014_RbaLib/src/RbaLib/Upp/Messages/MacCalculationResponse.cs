/*
 * Decodes the fixed-length reply to a MAC calculation request: the "80." prefix, one result
 * character, then the MAC value in the remaining bytes. Filter checks only the prefix, while Parse
 * also enforces the exact length and maps the result character.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal class MacCalculationResponse : UppMessage
    {
        public enum MacCalculationResult : int
        {
            Unknown = 0,
            Success = '0',
            Failure = '1',
            Error = '9'
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("80.");
        /// <summary>
        /// Three prefix bytes plus one result byte leave eight bytes, which are decoded as the MAC
        /// value string.
        /// </summary>
        private const int RequiredSize = 12;

        public MacCalculationResult Result { get; }
        public string MacValue { get; }

        public MacCalculationResponse(MacCalculationResult result, string macValue)
            : base(UppMessageId.MacCalculation)
        {
            this.Result = result;
            this.MacValue = macValue;
        }

        public static bool Filter(byte[] data)
        {
            return UppMessage.Filter(data, Prefix);
        }

        public static MacCalculationResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(String.Format("MAC calculation response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 80.");
            }

            // The raw byte at offset 3 is cast to the enum, whose members hold the character codes
            // of '0', '1' and '9'. An Unknown result is only logged, and the response is still
            // returned.
            var result = Utils.GetEnumValue<MacCalculationResult>((MacCalculationResult)data[3]);
            if (result == MacCalculationResult.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown MAC calculation result: {0}", (char)data[3]);
            }

            return new MacCalculationResponse(result, messageEncoding.GetString(data, 4, data.Length - 4));
        }
    }
}
