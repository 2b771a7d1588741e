using Freeway.Clients.SoapWebReference;

namespace PellaRen.Components.Tor
{
    /// <summary>
    /// A timeout reversal the gateway accepted: the reversal request that was sent and its reply.
    /// </summary>
    public class TorResult
    {
        public TorResult(RequestMessage requestMessage, ReplyMessage replyMessage)
        {
            RequestMessage = requestMessage;
            ReplyMessage = replyMessage;
        }

        public RequestMessage RequestMessage { get; }

        public ReplyMessage ReplyMessage { get; }
    }
}
