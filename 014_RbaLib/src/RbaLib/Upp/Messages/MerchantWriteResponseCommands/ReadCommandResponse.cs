using System;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant read command
	/// </summary>
	internal class ReadCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Gets the data read from the card.
		/// </summary>
		/// <value>The ASCII data.</value>
		public string AsciiData { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ReadCommandResponse"/> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <param name="asciiData">The ASCII data.</param>
		/// <exception cref="ArgumentNullException">asciiData</exception>
		public ReadCommandResponse(
			bool notificationsEnabled, 
			int cardIndexNumber, 
			string commandId,
			string asciiData)
			: base(MerchantDataWriteResponse.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
		{
			// Both null and empty data are rejected. Card-specific parsers such as
			// ReadMifareClassicCommandResponse.Parse rely on AsciiData being non-null.
			if (string.IsNullOrEmpty(asciiData))
				throw new ArgumentNullException("asciiData");

			// Stored as received. Splitting into fields happens in the card-specific Parse
			// methods.
			AsciiData = asciiData;
		}
	}
}
