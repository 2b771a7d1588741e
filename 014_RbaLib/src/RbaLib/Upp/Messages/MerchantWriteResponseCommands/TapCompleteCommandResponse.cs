namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant tap complete command response
	/// </summary>
	internal class TapCompleteCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TapCompleteCommandResponse"/> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		public TapCompleteCommandResponse(
			bool notificationsEnabled,
			int cardIndexNumber,
			string commandId)
			: base(MerchantDataWriteResponse.CommandType.CompleteTap, notificationsEnabled, cardIndexNumber, commandId)
		{
		}
	}
}
