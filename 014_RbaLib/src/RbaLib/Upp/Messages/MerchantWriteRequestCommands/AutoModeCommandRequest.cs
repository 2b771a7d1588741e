/*
 * Builds an AutoMode merchant command that carries only the shared header fields: notification
 * flag, card index and command ID.
 */
namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for automatic mode request</summary>
    internal sealed class AutoModeCommandRequest : MerchantCommandRequest
    {
        /// <summary>
        /// The base constructor validates the defaults: card index 0 to 9 and a two-hex-digit
        /// command ID.
        /// </summary>
        public AutoModeCommandRequest(bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.AutoMode, notificationsEnabled, cardIndexNumber, commandId)
        {
        }
    }
}
