using System;
using System.Text;
using MsrLib;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Request to retrieve the contents of a file
    /// </summary>
    internal static class RetrieveFileRequest {
        #region Constants and Data

        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("65.");

        /// <summary>Directory used for UPP built-in files</summary>
        public const string DefaultDirectory = "HOST";

        /// <summary>Type of records
        /// </summary>
        public enum RecordType {
            /// <summary>Return the next block of data</summary>
            NextDataBlock = 0,
            /// <summary>Start reading the file from the beginning</summary>
            StartFileFromTheBeginning = 1,
        }

        /// <summary>
        /// File format
        /// </summary>
        public enum FormatType {
            /// <summary>Plain text format</summary>
            PlainText = 0,
            /// <summary>Base64 format.</summary>
            Base64 = 1,
        }
        #endregion

        #region Internal Functions

        /// <summary>
        /// Serialize the Retrieve File message.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="fileName">File name (and optional directory)</param>
        /// <param name="type">File record type</param>
        /// <param name="format">Format of the file</param>
        /// <returns></returns>
        public static byte[] Serialize(Encoding messageEncoding, string fileName, RecordType type, FormatType format = FormatType.Base64) {
            // Names without a leading '/' are placed under the HOST directory.
            return Serialize(messageEncoding, fileName, DefaultDirectory, type, format);
        }

        /// <summary>
        /// Serialize the Retrieve File message.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="fileName">File name (without directory prefix)</param>
        /// <param name="directory">Directory, or empty.</param>
        /// <param name="type">File record type</param>
        /// <param name="format">Format of the file</param>
        /// <returns>Serialized data</returns>
        public static byte[] Serialize(Encoding messageEncoding, string fileName, string directory, RecordType type, FormatType format = FormatType.Base64) {
            var builder = new ByteArrayBuilder(messageEncoding);

            // fileName[0] throws on an empty name, and a null name throws too; a name starting
            // with '/' is taken as a full path and the directory is ignored.
            if (fileName[0] != '/' && !string.IsNullOrEmpty(directory)) {
                // e.g. "file.txt" with "HOST" becomes "/HOST/file.txt".
                fileName = "/" + directory + "/" + fileName;
            }

            // Record type and format go as single decimal digits, and the path is upper-cased, so
            // "/host/a.txt", StartFileFromTheBeginning, Base64 gives "65.11/HOST/A.TXT".
            builder.Append(Prefix).Append(((int)type).ToString()).Append(((int)format).ToString()).Append(fileName.ToUpper());

            return builder.ToByteArray();
        }

        #endregion
    }
}
