using System;
using System.Text;

using MsrLib.Logging;
using MsrLib.Rba;

using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Returned from a write file command - describes whether the file was written successfully.
	/// </summary>
	internal class FileWriteResponse : UppMessage
	{
		/// <summary>
		/// This covers the "62." prefix plus the single status byte.
		/// </summary>
		const int MinimumSize = 4;

		private readonly FileStatus _status;
		private readonly uint _fileLength;

		public FileStatus Status { get { return _status; } }
		public uint FileLength { get { return _fileLength; } }

		private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(FileWriteRequest.Id);

		public FileWriteResponse(FileStatus status, uint fileLength)
			: base(UppMessageId.FileWrite)
		{
			_status = status;
			_fileLength = fileLength;
		}

		public static bool Filter(byte[] data)
		{
			return Filter(data, Prefix);
		}

		public static FileWriteResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (data.Length < MinimumSize)
			{
				throw new ArgumentOutOfRangeException(string.Format("File write response must be at least {0} bytes", MinimumSize));
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 62.");
			}

			// A status byte that matches no defined value maps to Unknown and is logged, rather
			// than being rejected.
			FileStatus status = Utils.GetEnumValue((FileStatus) data[3]);

			if (status == FileStatus.Unknown)
			{
				logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown file write status: {0}", (char) data[3]);
			}

			uint fileLength;
			// The file length is optional; when it is missing or not a number, it is reported as
			// 0, so 0 does not on its own mean an empty file.
			if (data.Length > 4)
			{
				string fileSizeData = messageEncoding.GetString(data, 4, data.Length - 4);

				if (!uint.TryParse(fileSizeData, out fileLength))
				{
					logger.LogMessage(MsrLogLevel.Error, "Error: file size is not an integer value: {0}", fileSizeData);
					fileLength = 0;
				}
			}
			else
			{
				fileLength = 0;
			}

			return new FileWriteResponse(status, fileLength);
		}


		/// <summary>
		/// Specifies the result of the most recent file write command.
		/// </summary>
		public enum FileStatus
		{
			/// <summary>
			/// The status returned an unknown status code.
			/// </summary>
			Unknown = 0,
			/// <summary>
			/// File write was successful.
			/// </summary>
			Success = 48,
			/// <summary>
			/// Request packets are not in sequence.
			/// </summary>
			RequestOutOfOrder = 49,
			/// <summary>
			/// Error writing the specified file.
			/// </summary>
			FileIOError = 50,
			/// <summary>
			/// File write failed - data error.
			/// </summary>
			DataError = 51,
			/// <summary>
			/// Software activation failed.
			/// </summary>
			SoftwareActivationError = 52,
			/// <summary>
			/// The file write request is not allowed at this time.
			/// </summary>
			Disallowed = 55,
			/// <summary>
			/// File uncompression failed.
			/// </summary>
			UnzipError = 56,
			/// <summary>
			/// The current file was aborted.
			/// </summary>
			AbortCurrentFile = 57
		}
	}
}
