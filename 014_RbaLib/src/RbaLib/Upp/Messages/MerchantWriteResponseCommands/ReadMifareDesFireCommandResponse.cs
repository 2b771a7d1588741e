using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant read MIFARE DESFire command.
	/// </summary>
	internal sealed class ReadMifareDesFireCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Layout of the hex text: file id (2), offset (6), byte count (6), then a variable-length
		/// data part. Data starts at character 14.
		/// </summary>
		private const int FileIdIndex = 0;
		private const int FileIdLength = 2;
		private const int ReadOperationOffsetIndex = FileIdIndex + FileIdLength;
		private const int ReadOperationOffsetLength = 6;
		private const int BytesToReadIndex = ReadOperationOffsetIndex + ReadOperationOffsetLength;
		private const int BytesToReadLength = 6;
		private const int DataIndex = BytesToReadIndex + BytesToReadLength;
		/// <summary>
		/// Only the 14-character header is required. An empty data part is allowed.
		/// </summary>
		private const int MinimumLength = DataIndex;

		/// <summary>
		/// Hex representing the 1-byte file ID that was read
		/// </summary>
		public int FileId { get; }

		/// <summary>
		/// Hex representing the 3-byte read operation offset
		/// </summary>
		public int ReadOperationOffset { get; }

		/// <summary>
		/// Hex representing the 3 byte length of data that was read
		/// </summary>
		public int BytesRead { get; }

		/// <summary>
		/// Hex representation of the read data
		/// </summary>
		public string AsciiData { get; }

		/// <summary>
		/// Private copy of the bytes. It is never handed out directly.
		/// </summary>
		private readonly byte[] _data;

		/// <summary>
		/// Actual bytes that were read
		/// </summary>
		public byte[] Data
		{
			get
			{
				// Returns a fresh copy, so changes made by a caller do not alter this response.
				var data = new byte[_data.Length];
				Array.Copy(_data, data, _data.Length);
				return data;
			}
		}

		private ReadMifareDesFireCommandResponse(
			bool notificationsEnabled,
			int cardIndexNumber,
			string commandId,
			int fileId,
			int readOperationOffset,
			int bytesRead,
			string asciiData,
			byte[] data)
			: base(MerchantDataWriteResponse.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
		{
			FileId = fileId;
			ReadOperationOffset = readOperationOffset;
			BytesRead = bytesRead;
			AsciiData = asciiData;
			// Copies the array, so later changes to the caller's array do not affect this
			// instance.
			_data = new byte[data.Length];
			Array.Copy(data, _data, data.Length);
		}

		/// <summary>
		/// Parses the specified source.
		/// </summary>
		/// <param name="src">The source.</param>
		/// <returns>ReadMifareDesFireCommandResponse.</returns>
		/// <exception cref="ArgumentNullException">src</exception>
		/// <exception cref="ArgumentException">
		/// The read data block is too short to be a DESFire card read. Must be at least {MinimumLength} bytes (was {src.AsciiData.Length})
		/// </exception>
		/// <exception cref="FormatException">File ID {asciiFileId} is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Read operation offset {asciiReadOperationOffset} is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Bytes to read {asciiBytesToRead} is not a hexidecimal integer value</exception>
		/// <exception cref="Exception">Data block length is required to be a multiple of 2: {asciiData.Length}</exception>
		/// <exception cref="FormatException">Block data is not valid: [" + asciiData + "]</exception>
		public static ReadMifareDesFireCommandResponse Parse(ReadCommandResponse src)
		{
			if (src == null)
				throw new ArgumentNullException("src");

			// The header must be present. Any length from 14 characters upward passes this check.
			if (src.AsciiData.Length < MinimumLength)
				throw new ArgumentException(
					$"The read data block is too short to be a DESFire card read. Must be at least {MinimumLength} bytes (was {src.AsciiData.Length}");

			var hexRegex = new Regex("^[a-fA-F0-9]+$");

			var asciiFileId = src.AsciiData.Substring(FileIdIndex, FileIdLength);
			if (!hexRegex.IsMatch(asciiFileId))
				throw new FormatException($"File ID [" + asciiFileId + "] is not a hexidecimal integer value");
			// For example, "0A" gives file id 10.
			var fileId = Convert.ToInt32(asciiFileId, 16);
			
			var asciiReadOperationOffset = src.AsciiData.Substring(ReadOperationOffsetIndex, ReadOperationOffsetLength);
			if (!hexRegex.IsMatch(asciiReadOperationOffset))
				throw new FormatException($"Read operation offset [" + asciiReadOperationOffset + "] is not a hexidecimal integer value");
			// Six hex digits give at most 0xFFFFFF (16,777,215), which fits in an int.
			var readOperationOffset = Convert.ToInt32(asciiReadOperationOffset, 16);

			var asciiBytesToRead = src.AsciiData.Substring(BytesToReadIndex, BytesToReadLength);
			if (!hexRegex.IsMatch(asciiBytesToRead))
				throw new FormatException($"Bytes to read [" + asciiBytesToRead + "] is not a hexidecimal integer value");
			// This is the count reported in the header. It is not compared with the number of data
			// bytes actually present.
			var bytesToRead = Convert.ToInt32(asciiBytesToRead, 16);

			// The data is everything after the header. Its length is not fixed.
			var asciiData = src.AsciiData.Substring(DataIndex);
			// Hex needs two characters per byte, so an odd count cannot be decoded.
			if (asciiData.Length % 2 != 0)
				throw new Exception($"Data block length is required to be a multiple of 2: {asciiData.Length}");

			// The regex requires at least one character, so a header with no data part fails here.
			if (!hexRegex.IsMatch(asciiData))
				throw new FormatException($"Block data is not valid: [" + asciiData + "]");

			// For example, "A1B2" gives two bytes.
			var data = MsrLib.HexUtil.HexToBytes(asciiData);

			var response = new ReadMifareDesFireCommandResponse(
				src.NotificationsEnabled,
				src.CardIndexNumber,
				src.CommandId,
				fileId,
				readOperationOffset,
				bytesToRead,
				asciiData,
				data);

			return response;
		}
	}
}
