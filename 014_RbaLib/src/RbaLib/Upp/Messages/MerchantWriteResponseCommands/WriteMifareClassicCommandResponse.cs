using System;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant write MIFARE classic command response
	/// </summary>
	internal sealed class WriteMifareClassicCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Same layout as the MIFARE Classic read: sector (2), block (2), then 32 characters for 16
		/// bytes, 36 characters in total.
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
		/// Gets the sector index.
		/// </summary>
		public int SectorIndex { get; }

		/// <summary>
		/// Gets the block index.
		/// </summary>
		public int BlockIndex { get; }

		/// <summary>
		/// Gets the ASCII data.
		/// </summary>
		public string AsciiData { get; }

		/// <summary>
		/// Gets the data.
		/// </summary>
		public byte[] Data { get;}

		private WriteMifareClassicCommandResponse(
			bool notificationsEnabled,
			int cardIndexNumber,
			string commandId,
			int sectorIndex,
			int blockIndex,
			string asciiData,
			byte[] data)
			: base(MerchantDataWriteResponse.CommandType.Write, notificationsEnabled, cardIndexNumber, commandId)
		{
			SectorIndex = sectorIndex;
			BlockIndex = blockIndex;
			AsciiData = asciiData;

			// The array is stored as given, without copying.
			Data = data;
		}

		/// <summary>
		/// Parses the specified source.
		/// </summary>
		/// <param name="src">The source.</param>
		/// <returns>WriteMifareClassicCommandResponse.</returns>
		/// <exception cref="ArgumentNullException">src</exception>
		/// <exception cref="ArgumentOutOfRangeException">MIFARE classic data must be {TotalLength} bytes</exception>
		/// <exception cref="FormatException">Sector index [" + asciiSectorIndex + "] is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Block index [" + asciiBlockIndex + "] is not a hexidecimal integer value</exception>
		/// <exception cref="FormatException">Block data is not valid: [" + asciiData + "]</exception>
		public static WriteMifareClassicCommandResponse Parse(WriteCommandResponse src)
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
			var hexRegex = new System.Text.RegularExpressions.Regex("^[a-fA-F0-9]+$");

			var asciiSectorIndex = src.AsciiData.Substring(SectorIndexIndex, SectorIndexLength);
			if (!hexRegex.IsMatch(asciiSectorIndex))
				throw new FormatException($"Sector index [" + asciiSectorIndex + "] is not a hexidecimal integer value");
			// For example, "02" gives sector 2.
			var sectorIndex = Convert.ToInt32(asciiSectorIndex, 16);

			var asciiBlockIndex = src.AsciiData.Substring(BlockIndexIndex, BlockIndexLength);
			if (!hexRegex.IsMatch(asciiBlockIndex))
				throw new FormatException($"Block index [" + asciiBlockIndex + "] is not a hexidecimal integer value");
			// For example, "03" gives block 3.
			var blockIndex = Convert.ToInt32(asciiBlockIndex, 16);

			// The remaining 32 characters. The exact total length was checked above, so this is
			// always an even length.
			var asciiData = src.AsciiData.Substring(DataIndex);
			if (!hexRegex.IsMatch(asciiData))
				throw new FormatException($"Block data is not valid: [" + asciiData + "]");

			// 32 hex characters decode to 16 bytes.
			var data = MsrLib.HexUtil.HexToBytes(asciiData);

			// Carries over the notification flag, card index and command id from the generic write
			// response.
			var response = new WriteMifareClassicCommandResponse(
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
