/*
 * Parses the fixed 4-byte 64.x reply to a file deletion into a status of success, file not found,
 * error or unknown. Parse checks the exact length and the "64." prefix, then casts byte 3 to
 * DeleteFileStatus. An Unknown result is logged at Error level, but a response is still returned.
 */
using System;
using System.Linq;
using System.Text;
using MsrLib;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    // Delete File Response - provides the flags indicating a success 
    //  or failure on request of file deletion from device.
    internal class DeleteFileResponse : UppMessage
    {
        #region Enumerations

        /// <summary>
        /// Values are the wire characters, so byte '1' casts to FileNotFound; Unknown (0) is the
        /// value Parse checks for and logs.
        /// </summary>
        public enum DeleteFileStatus
        {
            Unknown = 0,

            Success = '0',
            FileNotFound = '1',
            Error = '2'
        };

        #endregion

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("64.");

        private const int RequiredSize = 4;

        private readonly DeleteFileStatus _status;

        #region Properties

        public DeleteFileStatus Status
        {
            get { return _status; }
        }

        #endregion

        public DeleteFileResponse(DeleteFileStatus status)
            : base(UppMessageId.DeleteFile)
        {
            _status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static DeleteFileResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The status byte is the only payload; any other length throws rather than being
            // partly read.
            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Delete file response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + Encoding.ASCII.GetString(Prefix));
            }

            var status = ((DeleteFileStatus)data[3]).GetEnumValue();
            if (status == DeleteFileStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Error, "Unknown delete file status: {0}", (char) data[3]);
            }

            return new DeleteFileResponse(status);
        }
    }
}
