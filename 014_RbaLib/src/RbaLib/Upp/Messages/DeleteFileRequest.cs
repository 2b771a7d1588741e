using System;
using System.Linq;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;
using MsrLib;


namespace RbaLib.Upp.Messages
{
    // Delete File Request - This class constructs a delete file request
    // 	and provides an interface to send the request to the Device.
    internal static class DeleteFileRequest
    {
        #region Constants

        /// <summary>
        /// Directory name for use with the directory overload.
        /// </summary>
        public const string DefaultDirectory = "HOST";

        #endregion

        /// <summary>
        /// The whole path is upper-cased, including any directory part. A null fileName throws
        /// NullReferenceException.
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, string fileName)
        {
            var appendList = new ByteArrayBuilder(messageEncoding); 
            appendList.Append("64.").Append(fileName.ToUpper());
            return appendList.ToByteArray();
        }

        /// <summary>
        /// Produces "/dir/name", e.g. ("a.dat", "HOST") gives "64./HOST/A.DAT".
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, string fileName, string directory)
        {
            return Serialize(messageEncoding, "/" + directory + "/" + fileName);
        }
    }
}
