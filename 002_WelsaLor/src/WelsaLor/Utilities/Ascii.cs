/*
 * Converts between raw strings that hold control characters below 32 and a readable form in which
 * each such character is written as its AsciiChar name in brackets. ToBinary scans the text,
 * copies ordinary characters one byte each and replaces each bracketed name with the single byte
 * that Find returns. FromBinary does the reverse and picks the bracket style from EncodeMode. The
 * byte-array overloads pass an explicit byte count to the GetString extension.
 */
using System;
using System.Text;

namespace WelsaLor.Utilities
{
    public class Ascii
    {
         
        /// <summary>
        /// Strips one pair of brackets only when the first character is &lt; or [, dropping the
        /// last character along with it. What is left must equal the name of one of the AsciiChar
        /// values 0 to 31, or an InvalidOperationException is thrown.
        /// </summary>
        public static AsciiChar Find(string s)
        {
            // See if we have <> or[]
            if (s[0] == '<' || s[0] == '[')
                s = s.Substring(1, s.Length - 2);

            // Match the control character name
            for (int i = 0; i < 32; ++i)
                if (s == ((AsciiChar)i).ToString())
                    return (AsciiChar)i;
            throw new InvalidOperationException();        
         }

        public static string ToString(AsciiChar c)
        {
            return new string((char)(byte)c, 1);
        }

        /// <summary>
        /// b is sized to the input length, which is always enough, because each character gives at
        /// most one byte and a whole bracketed name gives exactly one.
        /// </summary>
        public static string ToBinary(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";

            byte[] b = new Byte[s.Length];
            int i = 0, j = 0;
            while (i < s.Length)
            {
                char endc = ' ';
                if (s[i] == '<')
                    endc = '>';
                else if (s[i] == '[')
                    endc = ']';
                else
                {
                    b[j++] = (byte)s[i++]; // just copy it over
                    continue;
                }                

                // k walks to the closing bracket, and k++ then steps past it so the substring
                // keeps both brackets. For a five-character token at i = 0, k ends at 5 and all
                // five characters go to Find.
                int k=i+1;
                while (s[k] != endc)
                    k++;
                k++;
                AsciiChar c = Find(s.Substring(i, k - i));
                b[j++] = (byte)c;
                i = k;
            }

            // Only the first j bytes were filled, because each bracketed name collapsed to a
            // single byte.
            return b.GetString(j);

        }

        public static string FromBinary(byte[] bytes, int nBytes, EncodeMode mode)
        {
            return FromBinary(bytes.GetString(nBytes), mode);
        }

        public static string FromBinary(byte[] bytes, EncodeMode mode)
        {
            return FromBinary(bytes, bytes.Length, mode);
        }

        /// <summary>
        /// Characters from space upward are copied as they are. Each lower character becomes its
        /// AsciiChar name wrapped in &amp;lt; &amp;gt; for HtmlEncode, in [ ] for Square, or in
        /// &lt; &gt; for any other mode; the last two are the forms ToBinary reads back.
        /// </summary>
        public static string FromBinary(string s, EncodeMode mode)
        {
            string ret = "";
            if (string.IsNullOrEmpty(s))
                return ret;

            for (int i = 0; i < s.Length; ++i)
            {
                if (s[i] >= ' ')
                    ret += s[i];
                else
                {
                    if(mode== EncodeMode.HtmlEncode)
                        ret += "&lt;" + ((AsciiChar)s[i]).ToString() + "&gt;";
                    else if (mode==EncodeMode.Square)

                        ret += "[" + ((AsciiChar)s[i]).ToString() + "]";
                    else
                        ret += "<" + ((AsciiChar)s[i]).ToString() + ">";
                }
            }

            return ret;
        }

        internal static string ToBinary(byte[] buffer, int nBytes)
        {
            return ToBinary(buffer.GetString(nBytes));
        }
    }
}
