using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant select AID command (Data only, no response)
	/// </summary>
	/// <seealso cref="RbaLib.Upp.Messages.MerchantWriteResponseCommands.IMerchantCommandResponse" />
	internal class SelectAidCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// The AID must be exactly 6 characters.
		/// </summary>
		private const int AidLength = 6;

		/// <summary>
		/// Gets the outgoing UPP AID.
		/// </summary>
		/// <value>
		/// The aid.
		/// </value>
		public string Aid { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectAidCommandResponse" /> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <param name="aid">The aid.</param>
		/// <exception cref="System.ArgumentOutOfRangeException">aid - The AID must be {AidLength} bytes long</exception>
		/// <exception cref="System.FormatException">Invalid characters in AID: [" + aid + "]</exception>
		public SelectAidCommandResponse(
			bool notificationsEnabled, 
			int cardIndexNumber, 
			string commandId,
			string aid)
			: base(MerchantDataWriteResponse.CommandType.SelectAid, notificationsEnabled, cardIndexNumber, commandId)
		{
			// The length is checked before the hex test, so text of the wrong size is reported as
			// a range error rather than a format error.
			if (aid.Length != AidLength)
				throw new ArgumentOutOfRangeException("aid", $"The AID must be {AidLength} bytes long");

			// Accepts upper- or lower-case hex. The stored value keeps the case it was received
			// in.
			var hexRegex = new Regex("^[a-fA-F0-9]+$");
			if (!hexRegex.IsMatch(aid))
				throw new FormatException("Invalid characters in AID: [" + aid + "]");

			Aid = aid;
		}
	}
}
