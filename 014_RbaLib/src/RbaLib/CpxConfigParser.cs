/*
 * Reads fields from a text record in which each count, length and delay is a single character
 * offset from space, so ' ' is 0 and '!' is 1. Static methods advance an offset the caller holds
 * by ref. An instance keeps the record and offset itself and forwards each read to the static
 * methods, so successive calls consume the record in order.
 */
namespace RbaLib
{
    internal class CpxConfigParser
    {
        /// <summary>
        /// Subtracts 0x20, giving 0 for a space and 94 for '~'; characters below space give
        /// negative values.
        /// </summary>
        public static int DecodeBase95Digit(char ch) => ch - (char)0x20;

        public static char ReadChar(string record, ref int offset) => record[offset++];

        public static int ReadBase95Value(string record, ref int offset) => DecodeBase95Digit(ReadChar(record, ref offset));

        public static string ReadString(string record, ref int offset)
        {
            // The length is one prefix character, so a five-character string is prefixed by '%'
            // (0x25 - 0x20 = 5); Substring throws if that length runs past the record's end.
            int length = ReadBase95Value(record, ref offset);
            string result = record.Substring(offset, length);
            offset += length;
            return result;
        }

        public static CpxScriptCommand ReadScriptCommand(string record, ref int offset)
        {
            var delay = ReadBase95Value(record, ref offset);
            // Delay digits of 94 or more become -1, and smaller ones count in steps of 100, so '#'
            // (3) gives 300.
            if (delay >= 94)
                delay = -1;
            else
                delay *= 100;

            var desc = ReadString(record, ref offset);
            return new CpxScriptCommand(delay, desc);
        }

        public static CpxScriptCommand[] ReadScript(string record, ref int offset)
        {
            // A one-character count comes first, then each command is read from where the previous
            // one ended.
            var recordCount = ReadBase95Value(record, ref offset);
            var script = new CpxScriptCommand[recordCount];
            for (var i = 0; i < script.Length; i++)
                script[i] = ReadScriptCommand(record, ref offset);

            return script;
        }

        private string record;
        private int offset;

        public int Offset => offset;

        public string Record => record;

        public CpxConfigParser(string record, int offset)
        {
            this.record = record;
            this.offset = offset;
        }

        /// <summary>
        /// The instance readers all share the offset field, so each one advances past what it
        /// returned.
        /// </summary>
        public char ReadChar() => ReadChar(record, ref offset);

        public int ReadBase95Value() => ReadBase95Value(record, ref offset);

        public string ReadString() => ReadString(record, ref offset);

        public string ReadFixedString(int length)
        {
            string result = record.Substring(offset, length);
            offset += length;
            return result;
        }

        public CpxScriptCommand ReadScriptCommand() => ReadScriptCommand(record, ref offset);

        public CpxScriptCommand[] ReadScript() => ReadScript(record, ref offset);

        public bool Eof => offset >= record.Length;

        public string ReadRemainder()
        {
            // At the end this returns null rather than an empty string; otherwise it consumes
            // everything left, so Eof is true afterwards.
            if (Eof)
                return null;

            string result = record.Substring(offset);
            offset = record.Length;
            return result;
        }
    }
}
