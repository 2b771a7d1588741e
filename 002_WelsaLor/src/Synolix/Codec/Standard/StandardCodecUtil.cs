/*
 * Builds and parses a text message format: a 28-character header, an STX character, a function
 * code, then key=value fields, each ended by FS. On input, ParseStandardMessage decodes the UTF-8
 * bytes, checks for STX right after the header, and reads the function code up to the first FS.
 * SplitNvp then cuts the rest into fields. The scanners track SI/SO depth, so an FS or GS that
 * sits between SI and SO does not split the text. Two shared enum codecs map TransactionType and
 * PaymentDataSource to one-letter wire codes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using WelsaLor;

namespace Synolix.Codec.Standard
{
    public static class StandardCodecUtil
    {
        /// <summary>
        /// Holds no mappings until the static constructor adds "P" and "R".
        /// </summary>
        public static readonly EnumCodec<TransactionType> TransactionTypeCodec =
            new EnumCodec<TransactionType>();

        public static readonly EnumCodec<PaymentDataSource> PaymentDataSourceCodec =
            new EnumCodec<PaymentDataSource>();

        public const int LANEID_SIZE = 9;
        public const int INTERFACEID_SIZE = 16;
        public const int SEQNUM_SIZE = 2;
        public const int RFU_SIZE = 1;
        /// <summary>
        /// The single RFU slot is written as a space by CreateMessageHeader, and
        /// ParseStandardMessage overwrites it with a space.
        /// </summary>
        public const int HEADER_SIZE = LANEID_SIZE + INTERFACEID_SIZE + SEQNUM_SIZE + RFU_SIZE; // 28

        public const char STX_char = (char) 0x02;
        public const char FS_char = (char) 0x1C;
        public const char SI_char = (char) 0x0f;
        public const char SO_char = (char) 0x0e;
        public const char GS_char = (char) 0x1D;

        public static readonly char[] FS_array = { FS_char };
        /// <summary>
        /// The order of the characters does not matter, because IndexOfAny stops at whichever one
        /// appears first.
        /// </summary>
        private static readonly char[] FS_SI_SO_array = { SO_char, SI_char, FS_char };
        private static readonly char[] GS_SI_SO_array = { SO_char, SI_char, GS_char };
        
        /// <summary>
        /// Each codec is compacted only after all of its Add calls have run.
        /// </summary>
        static StandardCodecUtil()
        {
            TransactionTypeCodec.Add(TransactionType.Purchase, "P");
            TransactionTypeCodec.Add(TransactionType.Return, "R");
            TransactionTypeCodec.Compact();

            PaymentDataSourceCodec.Add(PaymentDataSource.Card, "C");
            PaymentDataSourceCodec.Add(PaymentDataSource.RequestId, "R");
            PaymentDataSourceCodec.Compact();
        }

        /// <summary>
        /// Example: laneId 7, "POS" and seqNum 3 give "000000007", "POS" padded to 16 characters,
        /// "03" and a space, which is 28 characters. The format pads but never truncates, so a name
        /// over 16 characters, a seqNum over 99 or a negative laneId gives a longer header, and
        /// WriteMessage then rejects it.
        /// </summary>
        public static string CreateMessageHeader(int laneId, string interfaceName, int seqNum)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:D9}{1,-16}{2:D2} ",
                laneId, interfaceName, seqNum);
        }

        /// <summary>
        /// Keys and values are written without escaping. Every pair, including the last, is
        /// followed by FS.
        /// </summary>
        public static void WriteKeyValuePairs(TextWriter w, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            foreach (var pair in pairs)
            {
                w.Write(pair.Key);
                w.Write('=');
                w.Write(pair.Value);
                w.Write(FS_char);
            }
        }

        /// <summary>
        /// Output layout is header, STX, function code, FS, then the pairs. With no pairs the
        /// message ends at that FS.
        /// </summary>
        public static void WriteMessage(TextWriter w, string header, string functionCode, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            if(header.Length != HEADER_SIZE)
                throw new InvalidOperationException("Header is wrong length (is " + header.Length + ", expected " + HEADER_SIZE + ")");

            w.Write(header);

            w.Write(STX_char);
            w.Write(functionCode);
            w.Write(FS_char);

            WriteKeyValuePairs(w, pairs);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just being resilient-- this code is validated against bug reports.")]
        private static int FindFieldEnd(string message, int start_offset, int end_offset)
        {
            // Scans from start_offset and returns the index of the first FS seen at depth zero, or
            // end_offset when no separator remains. SI raises the depth and SO lowers it. For
            // example, in "A=x SI p FS q SO FS B=1" the first FS is inside the span, so the second
            // one is returned.
            int pos = start_offset;
            int parenCount = 0;
            while (pos < end_offset)
            {
                pos = message.IndexOfAny(FS_SI_SO_array, pos);
                if (pos < 0)
                    return end_offset;
                switch (message[pos])
                {
                    case SI_char:
                        ++parenCount;
                        break;
                    case SO_char:
                        --parenCount;
                        break;
                    case FS_char:
                        if (parenCount == 0)
                            return pos;
                        break;
                }
                ++pos;
            }
            return pos;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just being resilient-- this code is validated against bug reports.")]
        private static int FindGroupEnd(string message, int start_offset, int end_offset)
        {
            // Same depth-tracking scan as FindFieldEnd, but it stops on GS instead of FS.
            int pos = start_offset;
            int parenCount = 0;
            while (pos < end_offset)
            {
                pos = message.IndexOfAny(GS_SI_SO_array, pos);
                if (pos < 0)
                    return end_offset;
                switch (message[pos])
                {
                    case SI_char:
                        ++parenCount;
                        break;
                    case SO_char:
                        --parenCount;
                        break;
                    case GS_char:
                        if (parenCount == 0)
                            return pos;
                        break;
                }
                ++pos;
            }
            return pos;
        }

        /// <summary>
        /// Split message into groups, separated by GS character
        /// </summary>
        /// <param name="message">The message to split</param>
        /// <param name="start_offset">Start index into the message</param>
        /// <param name="end_offset">End index into the message</param>
        /// <returns>List of strings, each string being one group from the message</returns>
        public static List<string> SplitArray(string message, int start_offset, int end_offset)
        {
            // An empty group between two adjacent GS characters is skipped. Setting start to end+1
            // steps over the separator.
            var res = new List<string>();

            int start = start_offset;
            while (start < end_offset)
            {
                int end = FindGroupEnd(message, start, end_offset);
                if (end > start)
                {
                    if (end > start)
                    {
                        res.Add(message.Substring(start, end - start));
                    }
                }
                start = end+1;
            }
            return res;
        }

        /// <summary>
        /// Split message into fields, separated by FS character
        /// </summary>
        /// <param name="message">The message to split</param>
        /// <param name="start_offset">Start index into the message</param>
        /// <param name="end_offset">End index into the message</param>
        /// <returns>List of key/value pairs, one for each field with a non-empty value</returns>
        public static List<KeyValuePair<string, string>> SplitNvp(string message, int start_offset, int end_offset)
        {
            // resNum counts only non-empty fields, starting at 1, so the error text names the Nth
            // real argument. Empty fields from a doubled or trailing FS are skipped silently.
            var res = new List<KeyValuePair<string, string>>();

            int start = start_offset;
            int resNum = 0;
            while (start < end_offset)
            {
                int end = FindFieldEnd(message, start, end_offset);
                if (end > start)
                {
                    ++resNum;
                    KeyValuePair<string, string> kvp = SplitKeyValue(message.Substring(start, end - start));
                    // A null Value is how SplitKeyValue reports a field with no '='.
                    if(kvp.Value == null)
                        throw new InvalidOperationException("Argument #" + resNum + " is missing '=' separator");
                    // A field written as "KEY=" has an empty value and is dropped, not returned.
                    if(!string.IsNullOrEmpty(kvp.Value))
                        res.Add(kvp);
                }
                start = end+1;
            }
            return res;
        }

        public static void ParseStandardMessage(byte[] message, StandardMessageData smd)
        {
            // All offsets below count decoded characters, not bytes.
            var encoded = Encoding.UTF8.GetString(message);
            // At least 29 characters are needed: the header plus the STX.
            if(encoded.Length < (HEADER_SIZE + 1))
                throw new InvalidOperationException("Received message is impossibly short (" + encoded.Length + ")");

            if(encoded[HEADER_SIZE] != STX_char)
                throw new InvalidOperationException("Expected STX (0x02) at offset " + HEADER_SIZE);

            // Whatever was received in the last header position is replaced by a space. This
            // string is later echoed back in the reply header.
            string headerData = encoded.Substring(0, HEADER_SIZE-1) + ' ';
            smd.HeaderData = headerData;

            // If no FS follows the function code, IndexOf returns -1, the computed length is
            // negative, and Substring throws.
            int functionEnd = encoded.IndexOf(FS_char, HEADER_SIZE+1);
            smd.FunctionCode = encoded.Substring(HEADER_SIZE+1, functionEnd-(HEADER_SIZE+1));

            // HeaderData and FunctionCode are already set before the lane id is parsed. That lets
            // a caller that catches a later failure still use them.
            smd.Arguments = SplitNvp(encoded, functionEnd + 1, encoded.Length);
            // NumberStyles.None accepts digits only. A sign, a space or a letter in the nine
            // lane-id characters throws FormatException.
            smd.LaneId = int.Parse(headerData.Substring(0, LANEID_SIZE), NumberStyles.None, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: "POITRANS_REQ" keeps its first Length-2 characters, "POITRANS_R", and gets "SP"
        /// appended, giving "POITRANS_RSP". Null and any string that does not end in "_REQ" are
        /// returned unchanged.
        /// </summary>
        public static string ReqToRsp(string s)
        {
            if(s != null && s.EndsWith("_REQ"))
            {
                var rspCode = new StringBuilder(s, 0, s.Length-2, s.Length);
                rspCode.Append("SP");
                return rspCode.ToString();
            }
            return s;
        }

        /// <summary>
        /// Splits at the first '=', so "A=b=c" gives ("A", "b=c") and "A=" gives ("A", ""). Null or
        /// empty input gives (null, null). Text with no '=' gives (s, null).
        /// </summary>
        public static KeyValuePair<string,string> SplitKeyValue(string s)
        {
            if(string.IsNullOrEmpty(s))
                return new KeyValuePair<string, string>(null, null);
            int pos = s.IndexOf('=');
            if(pos < 0)
                return new KeyValuePair<string, string>(s, null);
            return new KeyValuePair<string, string>(s.Substring(0, pos), s.Substring(pos+1));
        }
    }
}
