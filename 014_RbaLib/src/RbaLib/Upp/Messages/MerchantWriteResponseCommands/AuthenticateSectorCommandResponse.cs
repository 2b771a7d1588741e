using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant authenticate sector command (Data only, no response)
	/// </summary>
	internal class AuthenticateSectorCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Layout of the hex text: 2 characters of sector index, then 12 characters of key. That
		/// gives 14 characters in total, e.g. "0A" followed by the key.
		/// </summary>
		private const int SectorIndexIndex = 0;
		private const int SectorIndexLength = 2;
		private const int KeyValueIndex = SectorIndexIndex + SectorIndexLength;
		private const int KeyValueLength = 12;
		private const int RequiredDataLength = SectorIndexLength + KeyValueLength;

		/// <summary>
		/// Hex integer string representing the sector index
		/// </summary>
		public int SectorIndex { get; }

		/// <summary>
		/// Upper key that should be used for authentication
		/// </summary>
		public string KeyValue { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="AuthenticateSectorCommandResponse"/> class.
		/// </summary>
		/// <param name="commandType">Type of the command.</param>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <param name="data">The data.</param>
		public AuthenticateSectorCommandResponse(
			MerchantDataWriteResponse.CommandType commandType, 
			bool notificationsEnabled, 
			int cardIndexNumber, 
			string commandId,
			string data)
			: base(commandType, notificationsEnabled, cardIndexNumber, commandId)
		{
			if (string.IsNullOrEmpty(data))
				throw new ArgumentNullException("data");

			// Only a minimum length is enforced. Characters past the first 14 are ignored.
			if (data.Length < RequiredDataLength)
				throw new UppMessageValidationException($"Merchant sector authentication data incorrect length: {data.Length} Expect: {RequiredDataLength}");

			// The sector index is checked as hex before conversion, so Convert.ToInt32 only sees
			// digits. For example, "0A" becomes 10 and "FF" becomes 255.
			var hexRegex = new Regex("^[a-fA-F0-9]+$");
			var sectorIndexStr = data.Substring(SectorIndexIndex, SectorIndexLength);
			if (!hexRegex.IsMatch(sectorIndexStr))
				throw new FormatException("Sector index [" + sectorIndexStr + "] is not a hexidecimal integer value");
			SectorIndex = Convert.ToInt32(sectorIndexStr, 16);
			// The key is kept as raw text and is not checked for hex characters.
			KeyValue = data.Substring(KeyValueIndex, KeyValueLength);
		}
	}
}
