using System;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a genric merchant write to card command.
	/// </summary>
	internal class WriteCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// The raw data written to the card.
		/// </summary>
		public string AsciiData { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="WriteCommandResponse"/> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <param name="asciiData">The data written in hex.</param>
		/// <exception cref="ArgumentNullException">asciiData</exception>
		public WriteCommandResponse(
			bool notificationsEnabled, 
			int cardIndexNumber, 
			string commandId,
			string asciiData)
			: base(MerchantDataWriteResponse.CommandType.Write, notificationsEnabled, cardIndexNumber, commandId)
		{
			// Both null and empty data are rejected. Card-specific parsers use AsciiData without a
			// null check.
			if (string.IsNullOrEmpty(asciiData))
				throw new ArgumentNullException("asciiData");

			// Stored as received. Splitting into fields happens in the card-specific Parse method.
			AsciiData = asciiData;
		}
	}
}
