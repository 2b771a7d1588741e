using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Print request.
    /// </summary>
    internal static class PrintRequest {
        #region Constants and Data

        #region Data

        /// <summary>
        /// The limit counts characters of the payload string, not encoded bytes, so a multibyte
        /// encoding can produce more than 1000 payload bytes.
        /// </summary>
        public const int MaxDataSize = 1000;

        /// <summary>
        /// Command codes for the Extended Print message
        /// </summary>
        public enum PrintCommand {
            /// <summary>
            /// Start New Job
            /// </summary>
            StartNewJob = '0',
            /// <summary>
            /// Start New Job With First Packet of data
            /// </summary>
            StartNewJobFirstPacket = '1',
            /// <summary>
            /// Continue Print Job
            /// </summary>
            ContinuePrintJob = '2',
            /// <summary>
            /// Finish Print Job
            /// </summary>
            FinishPrintJob = '3',
            /// <summary>
            /// Cancel Print Job
            /// </summary>
            CancelPrintJob = 'C',
        }
        #endregion
        #endregion

        #region Internal Functions

        /// <summary>
        /// Serialize the print message with a character buffer up to 1000 bytes long.
        /// </summary>
        /// <param name="messageEncoding">Encoder for serializing strings into data</param>
        /// <param name="command">Print command</param>
        /// <param name="payload">Character buffer</param>
        /// <returns>A byte representation of the print message</returns>
        public static byte[] Serialize(Encoding messageEncoding, PrintCommand command, string payload) {
            if (payload == null) throw new ArgumentNullException("payload");

            // Checked before building so an oversized payload throws instead of sending a print
            // command the device would reject.
            if (payload.Length > MaxDataSize) {
                throw new ArgumentOutOfRangeException("payload", string.Format("Payload may not exceed {0} bytes", MaxDataSize));
            }

            // Capacity is the prefix "91." plus the command char (4) plus the payload length.
            var byteArrayBuilder = new ByteArrayBuilder(messageEncoding, 4 + payload.Length);

            // The command character follows the prefix directly with no separator, e.g.
            // StartNewJobFirstPacket with "ABC" gives "91.1ABC".
            byteArrayBuilder.Append("91.").Append((char)command).Append(payload);

            return byteArrayBuilder.ToByteArray();
        }

        /// <summary>
        /// Cancel any already in progress Print job
        /// </summary>
        /// <param name="messageEncoding">Encoding for the UPP message</param>
        /// <returns>A byte representation describing the cancelation request for any in progress Print</returns>
        public static byte[] SerializeCancelPrintJob(Encoding messageEncoding) {
            // A cancel carries no data, so the empty payload yields just "91.C".
            return Serialize(messageEncoding, PrintCommand.CancelPrintJob, string.Empty);
        }

        #endregion
    }
}
