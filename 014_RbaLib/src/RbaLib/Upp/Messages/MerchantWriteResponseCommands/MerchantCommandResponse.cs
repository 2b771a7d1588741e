using System;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Abstract base class for all merchant read/write command responses
	/// </summary>
	internal abstract class MerchantCommandResponse : IMerchantCommandResponse
	{
		/// <summary>
		/// Gets the command.
		/// </summary>
		/// <value>The command.</value>
		public MerchantDataWriteResponse.CommandType Command { get; }

		/// <summary>
		/// Gets a value indicating whether notifications are enabled for card status changes
		/// </summary>
		/// <value><c>true</c> if notifications enabled; otherwise, <c>false</c>.</value>
		public bool NotificationsEnabled { get; }

		/// <summary>
		/// Gets the index of the card.
		/// </summary>
		/// <value>The index of the card.</value>
		public int CardIndexNumber { get; }

		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		/// <value>The command identifier.</value>
		public string CommandId { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MerchantCommandResponse"/> class.
		/// </summary>
		/// <param name="commandType">Type of the command.</param>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <exception cref="ArgumentNullException">commandId</exception>
		protected MerchantCommandResponse(
			MerchantDataWriteResponse.CommandType commandType,
			bool notificationsEnabled,
			int cardIndexNumber,
			string commandId)
		{
			// Common fields shared by every merchant command response. Values are set once here
			// and never change.
			Command = commandType;
			NotificationsEnabled = notificationsEnabled;
			CardIndexNumber = cardIndexNumber;
			// A null command id is rejected. An empty string is accepted.
			CommandId = commandId ?? throw new ArgumentNullException("commandId");
		}
	}
}
