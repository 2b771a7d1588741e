namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// The header fields shared by every Cobol record. A request starts with the message type and
    /// the terminal (lane) id; a reply starts with the message type, the decision, the message
    /// text and the response code.
    /// </summary>
    public static class CobolFields
    {
        public static readonly CobolField MessageType = new CobolField("MessageType", 8);
        /// <summary>
        /// Lane number, 9 digits like the lane id of the Standard header.
        /// </summary>
        public static readonly CobolField TerminalId = new CobolField("TerminalId", 9);
        public static readonly CobolField DecisionCode = new CobolField("DecisionCode", 1);
        public static readonly CobolField MessageText50 = new CobolField("MessageText50", 50);
        public static readonly CobolField ResponseCode10 = new CobolField("ResponseCode10", 10);
    }
}
