/*
 * Builds a GetListOfAids merchant command with no payload beyond the base header, which the base
 * class validates and serializes.
 */
namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for get list of AIDs command</summary>
    internal sealed class GetListOfAidsCommandRequest : MerchantCommandRequest
    {
        public GetListOfAidsCommandRequest(bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00") : base(MerchantDataWriteRequest.CommandType.GetListOfAids, notificationsEnabled, cardIndexNumber, commandId)
        {
        }
    }
}
