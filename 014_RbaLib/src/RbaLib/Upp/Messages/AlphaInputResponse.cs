/*
 * Recognizes and parses device responses that begin with the "27." prefix. Matching and field
 * parsing are delegated to NumericAlphaInputResponse, and a factory lambda makes the parsed exit
 * type and input come back as this type.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    class AlphaInputResponse : NumericAlphaInputResponse
    {
        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("27.");

        public AlphaInputResponse(ExitType exit, String inputData)
            : base(UppMessageId.AlphaInputRequest, exit, inputData)
        {
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static AlphaInputResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            return Parse(messageEncoding, data, Prefix, logger, (exit, inputData) => new AlphaInputResponse(exit, inputData));
        }
    }
}
