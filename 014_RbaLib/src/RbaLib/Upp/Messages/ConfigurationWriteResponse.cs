/*
 * Parses the fixed 4-byte 60.x reply to a configuration write into a single status. Parse checks
 * the exact length and the "60." prefix, then casts byte 3 to WriteStatus. When the result is
 * Unknown it logs a warning instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    // Configuration Write Response - This class provides an interface to
    // 	the configuration parameters write response from the Pinpad device.
    internal class ConfigurationWriteResponse : UppMessage
    {
        #region Enumerations

        /// <summary>
        /// Values are the wire characters themselves, so a status byte of '2' casts straight to
        /// Success; Unknown (0) is the value Parse treats as an unrecognised status.
        /// </summary>
        public enum WriteStatus
        {
            Unknown = 0,

            Failed = '1',
            Success = '2',
            InvalidId = '3',
            NotUpdated = '4',
            WrongFormat = '5',
            CannotExecute = '9'
        };

        #endregion

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("60.");

        /// <summary>
        /// The prefix plus one status byte; any other length throws ArgumentOutOfRangeException.
        /// </summary>
        private const int RequiredSize = 4;

        private readonly WriteStatus _status;

        #region Properties

        public WriteStatus Status
        {
            get { return _status; }
        }

        #endregion

        public ConfigurationWriteResponse(WriteStatus status)
            : base(UppMessageId.ConfigurationWrite)
        {
            _status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static ConfigurationWriteResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Configuration write response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + Encoding.ASCII.GetString(Prefix));
            }

            // The raw byte cast goes through GetEnumValue, and an Unknown result is only logged,
            // so callers must check Status themselves.
            var status = ((WriteStatus)data[3]).GetEnumValue();
            if (status == WriteStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown write status: {0}", (char) data[3]);
            }

            return new ConfigurationWriteResponse(status);
        }
    }
}
