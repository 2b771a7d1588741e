using System;
using System.Text;

using MsrLib;
using MsrLib.Logging;

using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Returned by a file find request.
	/// </summary>
	/// <remarks>
	/// <p>If the file was found, its size is supplied in the response.</p>
	/// 
	/// <p>If the request asked for a hash, the response also contains the hash.</p>
	/// </remarks>
	internal class FindFileResponse : UppMessage
	{
		/// <summary>
		/// The smallest array which can make up a Find File response.
		/// </summary>
		const int MinimumSize = 4;

		private readonly bool _found;
		private readonly int _fileSize;
		private readonly string _fileHash;

		/// <summary>
		/// Whether the file was found.
		/// </summary>
		public bool Found { get { return _found; } }
		/// <summary>
		/// The size of the file.
		/// </summary>
		public int FileSize { get { return _fileSize; } }
		/// <summary>
		/// If the hash option was chosen, this is the CRC hash of the file,
		/// converted to ASCII hexadecimal digits.
		/// </summary>
		public string FileHash { get { return _fileHash; } }

		private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("63.");

		public FindFileResponse(bool found, int fileSize, string fileHash)
			: base(UppMessageId.FindFile)
		{
			_found = found;
			_fileSize = fileSize;
			_fileHash = fileHash ?? string.Empty;
		}

		public static bool Filter(byte[] data)
		{
			return Filter(data, Prefix);
		}

		public static FindFileResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// This covers the "63." prefix plus the single found or not-found byte.
			if (data.Length < MinimumSize)
			{
				throw new ArgumentOutOfRangeException(string.Format("Find file response must be {0} bytes", MinimumSize));
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 63.");
			}

			// Found = 0
			// Not Found = 1
			switch ((char) data[3])
			{
				case '0':
					if (data.Length > 4)
					{
						string payload = messageEncoding.GetString(data, 4, data.Length - 4);
						string[] split = payload.Split('\x1c');

						// Split always returns at least one element, so an empty payload reaches
						// TryParse and takes the size-error path.
						if (split.Length >= 1)
						{
							int fileSize;

							// When the size cannot be parsed, the file still counts as found, but
							// both the size and the hash are dropped.
							if (!int.TryParse(split[0], out fileSize))
							{
								logger.LogMessage(MsrLogLevel.Error, "File size was not an integer value: {0}", split[0]);
								return new FindFileResponse(true, 0, string.Empty);
							}

							string fileHash;

							if (split.Length >= 2)
							{
								// The hash is padded to 8 hex digits and upper-cased, so "1a2b"
								// becomes "00001A2B".
								fileHash = split[1].PadLeft(8, '0').ToUpperInvariant();
							}
							else
							{
								fileHash = string.Empty;
							}

							return new FindFileResponse(true, fileSize, fileHash);
						}
						else
						{
							logger.LogMessage(MsrLogLevel.Warning, "File was found, but file size and hash payload were empty");
							return new FindFileResponse(true, 0, string.Empty);
						}
					}

					return new FindFileResponse(true, 0, string.Empty);

				case '1':
					return new FindFileResponse(false, 0, string.Empty);

				// An unrecognised status is treated as not found.
				default:
					logger.LogMessage(MsrLogLevel.Error, "Unknown find file status: {0}", (char) data[3]);
					return new FindFileResponse(false, 0, string.Empty);
			}
		}
	}
}
