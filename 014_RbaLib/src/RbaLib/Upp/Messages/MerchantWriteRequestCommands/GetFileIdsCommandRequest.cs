/*
 * Builds a GetFileIds merchant command with no payload beyond the base header, which the base
 * class validates and serializes.
 */
namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for get files IDs command</summary>
    internal sealed class GetFileIdsCommandRequest : MerchantCommandRequest
    {
        public GetFileIdsCommandRequest(bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00") : base(MerchantDataWriteRequest.CommandType.GetFileIds, notificationsEnabled, cardIndexNumber, commandId)
        {
        }
    }
}
