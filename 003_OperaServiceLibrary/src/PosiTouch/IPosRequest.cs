namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A POS request decoded from a stream message.
    /// </summary>
    public interface IPosRequest
    {
        IMessage RawMessage { get; }
        string StoreNumber { get; }
        PosMessageType MessageType { get; }
        bool CacheEquals(IPosRequest other);
    }
}
