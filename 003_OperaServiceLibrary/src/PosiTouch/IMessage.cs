namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// One message of a POS stream protocol (the PosiTouch PCC text protocol here), as received or
    /// as built for sending.
    /// </summary>
    public interface IMessage
    {
        MessageProtocolType ProtocolType { get; }
        int ProtocolVariantId { get; }
        string ProtocolVariantName { get; }
        string RawMessage { get; }
        bool DisableCaching { get; }
        IMessage GetRetransmitVersion();
        string GetTraceString();
    }
}
