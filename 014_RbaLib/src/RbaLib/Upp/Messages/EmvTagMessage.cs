/*
 * Shared parsing for EMV messages whose body is chip tag data. A subclass passes its prefix and a
 * factory; Parse reads the header, finds where the tags start, parses them and builds the
 * subclass.
 */
using RbaLib.Upp.Emv;
using RbaLib.Upp.Utilities;
using System;
using System.Text;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    internal abstract class EmvTagMessage: EmvMessage
    {
        private readonly EmvTagData _emvTags;
        public EmvTagData EmvTags { get { return _emvTags; } }
        protected EmvTagMessage(UppMessageId id, EmvHeader header, EmvTagData emvTags) : base(id, header)
        {
            _emvTags = emvTags;
        }

        protected static TEmvMessage Parse<TEmvMessage>(
            Encoding messageEncoding, 
            byte[] data, 
            byte[] prefix,
            IMsrLogger logger, 
            Func<EmvHeader, EmvTagData, TEmvMessage> creator) where TEmvMessage : EmvTagMessage
        {
            var header = EmvHeader.ParseHeader(messageEncoding, data, prefix, logger);
            var dataOffset = FindDataOffset(data);
            // A -1 offset means no tag data: after a warning, the message is still built with an
            // empty EmvTagData.
            if (dataOffset == -1)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: No EMV Tag data in message");
                return creator(header, new EmvTagData());
            }
            // Everything from the offset to the array's end is decoded as one string.
            var chipDataString = messageEncoding.GetString(data, dataOffset, data.Length - dataOffset);
            var emvTags = Utils.ParseChipData(chipDataString, logger);
            return creator(header, emvTags);
        }
    }
}
