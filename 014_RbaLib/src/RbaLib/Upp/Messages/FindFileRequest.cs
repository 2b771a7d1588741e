using System;
using System.Text;

using MsrLib;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Determines whether a file exists, and what its size is.
	/// </summary>
	internal static class FindFileRequest
	{
		/// <summary>
		/// The directory used when the file name does not start with a directory.
		/// </summary>
		public const string DefaultDirectory = "HOST";

		/// <summary>
		/// Encodes a file find request.
		/// </summary>
		/// <param name="messageEncoding">The character encoding that should be used to convert
		/// strings to bytes.  It is <b>highly</b> recommended that the
		/// <see cref="M:P:RbaLib.Upp.Utilities.Utils.UppEncoding" /> is used.</param>
		/// <param name="fileName">The file name to find.  If the file name does not begin with a 
		/// <c>/</c>, <c>/HOST/</c> is prepended to the file name.
		/// </param>
		/// <param name="hashAlg">The hash algorithm to use when computing the hash sum of the file.</param>
		public static byte[] Serialize(Encoding messageEncoding, string fileName, HashAlgorithm hashAlg)
		{
			// Throws when fileName is null or empty. A name without a leading '/' goes into the
			// HOST directory, so "A.TXT" becomes "/HOST/A.TXT".
			if (fileName[0] != '/')
			{
				// Prepend the default directory
				fileName = "/" + DefaultDirectory + "/" + fileName;
			}

			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding);
			// The path is upper-cased with the current culture before it is sent.
			builder.Append("63.").Append(fileName.ToUpper());

			if (hashAlg == HashAlgorithm.Crc32)
			{
				// A 0x1C separator followed by '1' requests a CRC32 hash; when no hash is
				// requested, the message simply ends after the path.
				builder.Append('\x1c').Append('1');
			}

			return builder.ToByteArray();
		}

		/// <summary>
		/// The directory is always prepended; because the result starts with '/', the HOST default
		/// is never applied to it.
		/// </summary>
		public static byte[] Serialize(Encoding messageEncoding, string fileName, string directory, HashAlgorithm hashAlg)
		{
			return Serialize(messageEncoding, "/" + directory + "/" + fileName, hashAlg);
		}

		public enum HashAlgorithm
		{
			/// <summary>
			/// Perform no validation on the file.
			/// </summary>
			None = 0,
			/// <summary>
			/// Return the file's checksum in the file status response.
			/// </summary>
			Crc32 = 1
		}
	}
}
