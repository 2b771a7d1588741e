namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// Rewrites a received message whose header it matches before the message is logged and handed on.
    /// </summary>
    internal interface IMessageFilter
    {
        bool MatchesHeader(byte[] message);

        byte[] FilterMessage(byte[] message);
    }
}
