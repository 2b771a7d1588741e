namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// What a message reader reports: a whole message, or the end of the stream.
    /// </summary>
    public enum ISLMessageEventType
    {
        NewMessage,
        StreamClosed
    }
}
