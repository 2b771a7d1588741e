/*
 * Logs message objects as pretty-printed XML through ScrubbingSerializer, each under a label for
 * its type. It also masks card data in responses and scrubs raw FS-delimited terminal messages
 * before they are logged. For a raw message, ScrubSensitiveDataFromMicros first blanks the PS and
 * PB blocks. It then recognises CA_REQ or BX_REQ from the text after STX and masks those messages'
 * track fields at fixed positions. UnravelExceptions flattens an exception chain into a list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Freeway.Clients.SoapWebReference;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    public class Utilities
    {
        internal static string LogRequest(LogEntry entry, TransactionRequest req, string name)
        {
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage(name, xml);
            return xml;
        }

        public static string LogRequest(LogEntry entry, RequestMessage req)
        {
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage("RequestMessage", xml);
            return xml;
        }

        /// <summary>
        /// RequestType is saved before serialization and written back afterwards, so the caller's
        /// request keeps the value it had before logging.
        /// </summary>
        public static string LogRequest(LogEntry entry, POSRequest req)
        {
            POSRequestType savePOSRequestType = req.RequestType;
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage("PosRequest", xml);
            req.RequestType = savePOSRequestType;
            return xml;
        }

        internal static string LogRequest(LogEntry entry, FosseRequest req)
        {
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FosseRequest", xml);
            return xml;
        }

        internal static string LogRequest(LogEntry entry, FosseTokenRequest req)
        {
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FosseTokenRequest", xml);
            return xml;
        }

        internal static string LogRequest(LogEntry entry, FspmsRequest req)
        {
            string xml = ScrubbingSerializer.SerializeToXml(req, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FspmsRequest", xml);
            return xml;
        }

        public static void LogResponse(LogEntry entry, POSResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("PosResponse", xml);
        }

        public static void LogResponse(LogEntry entry, TransactionResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("TransactionResponse", xml);
        }

        public static void LogResponse(LogEntry entry, FosseResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FosseResponse", xml);
        }

        public static void LogResponse(LogEntry entry, FosseTokenResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FosseTokenResponse", xml);
        }

        public static void LogResponse(LogEntry entry, FspmsResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FspmsResponse", xml);
        }

        /// <summary>
        /// The settlement request is logged through a LogResponse overload, under the label
        /// "FspmsSettlementRequest".
        /// </summary>
        public static void LogResponse(LogEntry entry, FspmsSettlementRequest rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FspmsSettlementRequest", xml);
        }

        public static void LogResponse(LogEntry entry, FspmsSettlementResponse rsp)
        {
            string xml = ScrubbingSerializer.SerializeToXml(rsp, ObjectLogMode.PrettyPrint);
            entry.LogMessage("FspmsSettlementResponse", xml);
        }

        /// <summary>
        /// Masks a copy, so the caller's response keeps its CardData. CardData is split on '|' and
        /// only the seventh token (index 6) is masked, and only when at least seven tokens exist;
        /// otherwise the copy is returned unchanged.
        /// </summary>
        public static TransactionResponse MaskCardData(TransactionResponse transactionResponse)
        {
            TransactionResponse clonedResponse = transactionResponse.Clone();
            const int SUBSTITUTION_INDEX_EMV_CARD_DATA = 6;

            if (!string.IsNullOrEmpty(clonedResponse.CardData))
            {
                string[] tokens = clonedResponse.CardData.Split('|');
                if (tokens.Length >= SUBSTITUTION_INDEX_EMV_CARD_DATA + 1)
                {
                    tokens[SUBSTITUTION_INDEX_EMV_CARD_DATA] = Scrubber.MaskTrack2(tokens[SUBSTITUTION_INDEX_EMV_CARD_DATA]);
                    clonedResponse.CardData = string.Join("|", tokens);
                }
            }

            return clonedResponse;
        }

        #region ScrubEMVrBlock

        public const string SecureMessage = "MaskedForSecurity";

        /// <summary>
        /// Replaces the value of the first block shaped as delimiter, key, 0x1E, printable ASCII,
        /// delimiter with SecureMessage. The delimiter is any one character of the bracketed class,
        /// which includes 0x1D and 0x1C, and the key matches case-insensitively. Example:
        /// "A\x1cPS\x1e1234\x1cB" with key "PS" matches at index 1 with length 9, so it becomes
        /// "A\x1c" + "PS\x1eMaskedForSecurity" + "\x1cB".
        /// </summary>
        public static string ScrubEmsrBlock(string message, string key)
        {
            Regex regex = new Regex(@"[(\x1d|\x1c)]" + key + @"\x1e([ -~])+[(\x1d|\x1c)]", RegexOptions.IgnoreCase);
            Match info = regex.Match(message);
            if (info.Success)
            {
                string subs = key + "\x1e" + SecureMessage;
                int begin = info.Index;
                int end = info.Length - 1;
                // The first part keeps everything up to and including the opening delimiter. The
                // tail starts at begin + Length - 1, which is the closing delimiter, so that
                // delimiter stays in the result.
                message = message.Substring(0, begin + 1) + subs + message.Substring(end + begin, message.Length - (end + begin));
            }

            return message;
        }

        #region ScrubCardNumberFromCAREQ

        /// <summary>
        /// Works on the message already split on FS (0x1C), and writes into that array. If field 2
        /// starts with "VER", every later field sits one place further on, so fields 5 and 7 are
        /// masked instead of 4 and 6. The array must be long enough for the shifted indices.
        /// </summary>
        public static string ScrubCardNumberFromCAREQ(string[] message)
        {
            int verOffset = 0;

            if (IsMicroTokenizationEnabled(message, 2))
            {
                verOffset = 1;
            }

            message[4 + verOffset] = Scrubber.MaskTrack2(message[4 + verOffset]);
            message[6 + verOffset] = Scrubber.MaskTrack2(message[6 + verOffset]);

            return string.Join(new string('\x1c', 1), message);
        }

        /// <summary>
        /// Same as the CA_REQ version, but the version marker is checked at field 1 and the masked
        /// fields are 5 and 7, or 6 and 8 when the marker is present.
        /// </summary>
        public static string ScrubCardNumberFromBXReq(string[] message)
        {
            int verOffset = 0;

            if (IsMicroTokenizationEnabled(message, 1))
            {
                verOffset = 1;
            }

            message[5 + verOffset] = Scrubber.MaskTrack2(message[5 + verOffset]);
            message[7 + verOffset] = Scrubber.MaskTrack2(message[7 + verOffset]);

            return string.Join(new string('\x1c', 1), message);
        }

        /// <summary>
        /// True only when the field exists, has at least three characters and starts with "VER".
        /// Example: "VER2" gives true, and "VE" gives false.
        /// </summary>
        public static bool IsMicroTokenizationEnabled(string[] message, int versionIndex)
        {
            if (message.Length > versionIndex && message[versionIndex].Length >= 3 &&
                message[versionIndex].Substring(0, 3) == "VER")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The PS and PB blocks are scrubbed first. The message type is then detected on the
        /// unscrubbed input, and the field masking runs on the scrubbed text, which is split on FS
        /// and joined again.
        /// </summary>
        public static string ScrubSensitiveDataFromMicros(string message)
        {
            string msg = ScrubEmsrBlock(message, "PS");
            msg = ScrubEmsrBlock(msg, "PB");
            if (IsCA_Req(message))
            {
                msg = ScrubCardNumberFromCAREQ(msg.Split('\x1c'));
            }
            else if (IsBX_Req(message))
            {
                msg = ScrubCardNumberFromBXReq(msg.Split('\x1c'));
            }
            return msg;
        }

        public static bool IsBX_Req(string message)
        {
            return IsTypeOfMicroMessage(message, "BX_REQ");
        }

        public static bool IsCA_Req(string message)
        {
            return IsTypeOfMicroMessage(message, "CA_REQ");
        }

        /// <summary>
        /// The type is expected four characters after the first STX (0x02) character. Example: with
        /// STX at index 0, characters 4 to 9 are compared with "CA_REQ". The method returns false
        /// when there is no STX or the message ends before the type would.
        /// </summary>
        public static bool IsTypeOfMicroMessage(string message, string type)
        {
            int contentStartPosition = message.IndexOf('\x02');
            if (contentStartPosition < 0)
            {
                return false;
            }

            const int LengthEndPosition = 2;
            const int FirstSeparator = 1;
            const int SecondSeparator = 1;
            int typeStartPosition = contentStartPosition + LengthEndPosition + FirstSeparator + SecondSeparator;
            if (typeStartPosition + type.Length > message.Length)
            {
                return false;
            }

            if (message.Substring(typeStartPosition, type.Length) == type)
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Keeps only the last four characters before '=' and replaces the rest with 'X'; the part
        /// after the first '=' is kept. Example: "4111111111111111=2512" becomes
        /// "XXXXXXXXXXXX1111=2512". The part before '=' needs at least four characters, or the
        /// padding count turns negative.
        /// </summary>
        public static string ScrubCardNumberFromTrack2(string track2)
        {
            if (track2.Contains("="))
            {
                string[] data = track2.Split('=');
                track2 = new string('X', data[0].Length - 4) + data[0].Substring(data[0].Length - 4) + "=" + data[1];
            }
            return track2;
        }
        /// <summary>
        /// Recurses into InnerException first, so the innermost exception comes first in the list
        /// and ex comes last. Example: A wrapping B wrapping C gives [C, B, A].
        /// </summary>
        public static List<Exception> UnravelExceptions(Exception ex)
        {
            List<Exception> exceptions = new List<Exception>();
            if (ex.InnerException != null)
            {
                exceptions.AddRange(UnravelExceptions(ex.InnerException));
            }
            exceptions.Add(ex);
            return exceptions;
        }

        #endregion /* ScrubEMVrBlock*/
    }
}
