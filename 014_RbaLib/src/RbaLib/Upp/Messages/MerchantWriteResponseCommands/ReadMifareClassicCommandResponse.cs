using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant read MIFARE classic command.
	/// </summary>
	internal class ReadMifareClassicCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Layout of the hex text: sector (2), block (2), then 32 characters for the 16 data bytes.
		/// The total is exactly 36 characters.
		/// </summary>
		private const int SectorIndexIndex = 0;
		private const int SectorIndexLength = 2;
		private const int BlockIndexIndex = SectorIndexIndex + SectorIndexLength;
		private const int BlockIndexLength = 2;
		private const int DataIndex = BlockIndexIndex + BlockIndexLength;
		private const int DataLength = 16;
		private const int AsciiDataLength = DataLength * 2;
		/// <summary>
		/// 2 + 2 + 16 * 2 = 36.
		/// </summary>
		private const int TotalLength = SectorIndexLength + BlockIndexLength + AsciiDataLength;

		/// <summary>
		/// Hex integer string representing the sector index
		/// </summary>
		public int SectorIndex { get; }

		/// <summary>
		/// Hex integer string representing the block index
		/// </summary>
		public int BlockIndex { get; }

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

		/// <summary>
		/// Initializes a new instance of the <see cref="ReadMifareClassicCommandResponse"/> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier</param>
		/// <param name="sectorIndex">The sector index.</param>
		/// <param name="blockIndex">The block index.</param>
		/// <param name="asciiData">The ASCII data.</param>
		/// <param name="data">The data.</param>
		private ReadMifareClassicCommandResponse(
			bool notificationsEnabled, 
			int cardIndexNumber,
			string commandId,
			int sectorIndex,
			int blockIndex,
			string asciiData,
			byte[] data)
			: base(MerchantDataWriteResponse.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
		{
			SectorIndex = sectorIndex;
			BlockIndex = blockIndex;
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
		/// <returns>ReadMifareClassicCommandResponse.</returns>
		/// <exception cref="ArgumentNullException">src</exception>
		/// <exception cref="ArgumentOutOfRangeException">MIFARE classic data must be {TotalLength} bytes</exception>
		/// <exception cref="FormatException">Sector index [" + sectorIndexStr + "] is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Block index [" + blockIndexStr + "] is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Block data is not valid: [" + asciiData + "]</exception>
		public static ReadMifareClassicCommandResponse Parse(ReadCommandResponse src)
		{
			if (src == null)
				throw new ArgumentNullException("src");

			// Block 0 and 1 are sector index and block index.
			// Since they are ASCII characters, the total buffer length has to be 2 * DataLength + 4
			if (src.AsciiData.Length != TotalLength)
				throw new ArgumentOutOfRangeException(
					"AsciiData",
					string.Format("MIFARE classic data must be {0} bytes", TotalLength));

			// Each field is checked as hex before conversion, so Convert.ToInt32 and HexToBytes
			// only see hex digits.
			var hexRegex = new Regex("^[a-fA-F0-9]+$");
			
			var sectorIndexStr = src.AsciiData.Substring(SectorIndexIndex, SectorIndexLength);
			if (!hexRegex.IsMatch(sectorIndexStr))
				throw new FormatException($"Sector index [" + sectorIndexStr + "] is not a hexidecimal integer value");
			// For example, "1F" gives sector 31.
			var sectorIndex = Convert.ToInt32(sectorIndexStr, 16);

			var blockIndexStr = src.AsciiData.Substring(BlockIndexIndex, BlockIndexLength);
			if (!hexRegex.IsMatch(blockIndexStr))
				throw new FormatException($"Block index [" + blockIndexStr + "] is not a hexidecimal integer value");
			var blockIndex = Convert.ToInt32(blockIndexStr, 16);
			
			// The remaining 32 characters. The exact total length was checked above, so this is
			// always an even length.
			var asciiData = src.AsciiData.Substring(DataIndex);
			if (!hexRegex.IsMatch(asciiData))
				throw new FormatException($"Block data is not valid: [" + asciiData + "]");

			// 32 hex characters decode to 16 bytes.
			var data = MsrLib.HexUtil.HexToBytes(asciiData);

			// Carries over the notification flag, card index and command id from the generic read
			// response.
			var response = new ReadMifareClassicCommandResponse(
				src.NotificationsEnabled,
				src.CardIndexNumber,
				src.CommandId,
				sectorIndex,
				blockIndex,
				asciiData,
				data);

			return response;
		}
	}
}
