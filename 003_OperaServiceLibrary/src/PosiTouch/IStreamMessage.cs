namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A message read from a message stream; replies go back on the stream it came from.
    /// </summary>
    public interface IStreamMessage : IMessage
    {
        IMessageStream SourceStream { get; set; }
        bool IsComplete { get; }
        void SendReply(IMessage reply);
    }
}
