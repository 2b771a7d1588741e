namespace FenbeVan
{
    /// <summary>
    /// One message in the forms the client shows and sends: the object, its text, the data handed
    /// to the transport, and a hex dump of the wire bytes.
    /// </summary>
    internal class SerializedTestMessage
    {
        public string TextMessage;
        public string RawMessageText;
        public object RawMessageData;
        public object ObjectMessage;
    }
}
