using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant read MIFARE Ultralight command
	/// </summary>
	internal sealed class ReadMifareUltralightCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Layout of the hex text: page address (2), then 32 characters for 16 data bytes.
		/// </summary>
		private const int PageAddressIndex = 0;
		private const int PageAddressLength = 2;
		private const int DataIndex = 2;
		private const int DataLength = 16;
		private const int AsciiDataLength = DataLength * 2;
		/// <summary>
		/// 2 + 16 * 2 = 34, the exact length required below.
		/// </summary>
		private const int RequiredLength = 34;

		/// <summary>
		/// Hex integer string representing the page address.
		/// </summary>
		public int PageAddress { get; }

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

		private ReadMifareUltralightCommandResponse(
			bool notificationsEnabled,
			int cardIndexNumber,
			string commandId, 
			int pageAddress, 
			string asciiData, 
			byte[] data)
			: base(MerchantDataWriteResponse.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
		{
			PageAddress = pageAddress;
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
		/// <returns>ReadMifareUltralightCommandResponse.</returns>
		/// <exception cref="ArgumentNullException">src</exception>
		/// <exception cref="ArgumentOutOfRangeException">MIFARE Ultralight data must be {RequiredLength} bytes</exception>
		/// <exception cref="FormatException">Page address [" + asciiPageAddress + "] is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Block data is not valid: [" + asciiData + "]</exception>
		public static ReadMifareUltralightCommandResponse Parse(ReadCommandResponse src)
		{
			if (src == null)
				throw new ArgumentNullException("src");

			// An exact length is required. Shorter or longer reads are both rejected.
			if (src.AsciiData.Length != RequiredLength)
				throw new ArgumentOutOfRangeException(
					"AsciiData",
					string.Format("MIFARE Ultralight data must be {0} bytes", RequiredLength));

			var hexRegex = new Regex("^[a-fA-F0-9]+$");

			var asciiPageAddress = src.AsciiData.Substring(PageAddressIndex, PageAddressLength);
			if (!hexRegex.IsMatch(asciiPageAddress))
				throw new FormatException($"Page address [" + asciiPageAddress + "] is not a hexidecimal integer value");
			// For example, "04" gives page 4.
			var pageAddress = Convert.ToInt32(asciiPageAddress, 16);

			// The remaining 32 characters. Because of the exact length check, this always decodes
			// to 16 bytes.
			var asciiData = src.AsciiData.Substring(DataIndex);
			if (!hexRegex.IsMatch(asciiData))
				throw new FormatException($"Block data is not valid: [" + asciiData + "]");

			var data = MsrLib.HexUtil.HexToBytes(asciiData);

			var response = new ReadMifareUltralightCommandResponse(
				src.NotificationsEnabled,
				src.CardIndexNumber,
				src.CommandId,
				pageAddress,
				asciiData,
				data);

			return response;
		}
	}
}
