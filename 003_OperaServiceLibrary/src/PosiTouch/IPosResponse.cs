namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A reply to a POS request, turned into the stream message sent back.
    /// </summary>
    public interface IPosResponse
    {
        PosMessageType MessageType { get; }
        IMessage BuildRawMessage();
    }
}
