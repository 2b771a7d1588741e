/*
 * Wraps the 33.02.-prefixed EMV message, which carries only tag data. Filter checks the prefix,
 * and Parse hands the bytes to EmvTagMessage.Parse with a constructor lambda.
 */
using RbaLib.Upp.Emv;
using RbaLib.Upp.Utilities;
using System.Text;

namespace RbaLib.Upp.Messages
{
    internal class EmvTrack2Equivalent : EmvTagMessage
    {
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("33.02.");

        public EmvTrack2Equivalent(EmvHeader header, EmvTagData emvTags) : base(UppMessageId.EmvTrack2Equivalent, header, emvTags)
        {
        }

        public static bool Filter(byte[] data)
        {
            return UppMessage.Filter(data, Prefix);
        }

        public static EmvTrack2Equivalent Parse(Encoding messageEncoding, byte[] data, MsrLib.Logging.IMsrLogger logger)
        {
            return Parse(messageEncoding, data, Prefix, logger, (header, emvTags) => new EmvTrack2Equivalent(header, emvTags));
        }
    }
}
