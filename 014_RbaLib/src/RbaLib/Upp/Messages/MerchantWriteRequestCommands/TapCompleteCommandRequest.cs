/*
 * Builds a CompleteTap merchant command with only the header fields; MifareClassicUtils appends
 * one after a read sequence when includeTapComplete is set.
 */
namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for tap complete request</summary>
    internal sealed class TapCompleteCommandRequest : MerchantCommandRequest
    {
        public TapCompleteCommandRequest(bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.CompleteTap, notificationsEnabled, cardIndexNumber, commandId)
        {
        }
    }
}
