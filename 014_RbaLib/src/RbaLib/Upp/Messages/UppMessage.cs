using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal abstract class UppMessage
    {
        // The minimum amount of bytes that can possibly be in a UPP message.
        public const int MIN_MSG_LENGTH = 3;

        private readonly UppMessageId _messageId;

        public UppMessageId MessageId
        {
            get { return _messageId; }
        }

        /// <summary>
        /// The id is fixed per instance and only subclasses in this assembly can set it.
        /// </summary>
        internal UppMessage(UppMessageId messageId)
        {
            _messageId = messageId;
        }

        /// <summary>
        /// Returns false instead of throwing on null so callers can try each message type in turn;
        /// only the prefix is checked, not the length.
        /// </summary>
        protected static bool Filter(byte[] data, byte[] prefix)
        {
            if (data == null || prefix == null)
                return false;
            return data.StartsWith(prefix);
        }
    }
}
