using System.Text;

namespace RbaLib
{
    /// <summary>
    /// Character set of CPX terminal messages: one byte a character, ISO-8859-1 (so the French
    /// prompts keep their accents and binary fields pass through unchanged).
    /// </summary>
    internal sealed class CpxEncoding : Encoding
    {
        public static readonly CpxEncoding Instance = new CpxEncoding();

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private CpxEncoding()
        {
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return Latin1.GetByteCount(chars, index, count);
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return Latin1.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return Latin1.GetCharCount(bytes, index, count);
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return Latin1.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }

        public override int GetMaxByteCount(int charCount)
        {
            return charCount;
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return byteCount;
        }
    }
}
