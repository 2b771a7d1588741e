/*
 * String helpers, both static and on a wrapped value: splitting and cutting substrings, digit and
 * letter scans, yes/no parsing, a Luhn checksum and masking of card numbers in free text. The
 * FindFirst scans return the string length rather than -1 when nothing matches. The card-number
 * code builds on them: MaskCardNumbers asks IsCardNumber at each position, and MaskCardNumber cuts
 * the run that FindFirstNotDigit finds. LuhnCheck replaces the wrapped value with its reverse, so
 * instance calls made after it see reversed text.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#endregion

namespace WelsaLor.Utilities {
    public class StringEx {
        private string val;

        public StringEx(string val) {
            this.val = val;
        }

        /// <summary>
        /// Copies each character of s into an array so the set can be passed to string.IndexOfAny,
        /// which returns -1 if none occurs.
        /// </summary>
        public int IndexOfAny(string s) {
            var chars = new char[s.Length];
            for (var i = 0; i < s.Length; i++) {
                chars[i] = s[i];
            }
            return val.IndexOfAny(chars);
        }

        /// <summary>
        /// Collects each piece from an occurrence of first through the next following last, with
        /// both markers included, and the next search starts at that last. For first "&lt;" and
        /// last "&gt;", the text "&lt;a&gt;x&lt;b&gt;" gives "&lt;a&gt;" and then "&lt;b&gt;",
        /// since the second search starts at index 2.
        /// </summary>
        public static string[] SplitBetween(string str, string first, string last) {
            var list = new List<string>();
            var index = 0;
            while (true) {
                var st = str.IndexOf(first, index);
                if (st < 0) {
                    break;
                }
                index = str.IndexOf(last, st + first.Length);
                if (index < 0) {
                    break;
                }
                list.Add(str.Substring(st, index - st + last.Length));
            }
            return list.ToArray();
        }

        public string Reverse() {
            return Reverse(val);
        }

        public static string Reverse(string s) {
            var sb = new StringBuilder(s.Length);
            for (var i = s.Length - 1; i >= 0; i--) {
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static byte[] GetBytes(string str) {
            return Encoding.UTF8.GetBytes(str);
        }

        public static string GetString(byte[] bytes, int nCopy) {
            return Encoding.UTF8.GetString(bytes, 0, nCopy);
        }

        /// <summary>
        /// Cuts at up to count delimiters and keeps empty middle pieces, so "a,,b" gives "a", "",
        /// "b". The remainder is added only if it is non-empty: "a,b," gives "a", "b", and count 1
        /// on "a,b,c" gives "a", "b,c".
        /// </summary>
        public string[] Split(string delimiter, int count = int.MaxValue) {
            if (val == null) {
                return new string[0];
            }
            var results = new List<string>();
            var index = 0;
            for (var i = 0; i < count; i++) {
                var ind = val.IndexOf(delimiter, index);
                if (ind < 0) {
                    break;
                }
                results.Add(val.Substring(index, ind - index));
                index = ind + delimiter.Length;
            }
            if (index < val.Length) {
                results.Add(val.Substring(index));
            }
            return results.ToArray();
        }

        public static string[] Split(string source, string delimiter, int count = int.MaxValue) {
            return new StringEx(source).Split(delimiter, count);
        }

        /// <summary>
        /// Only the first occurrence counts, and a missing delimiter gives the empty string, not
        /// the whole source, here and in SubstringFrom.
        /// </summary>
        public static string SubstringTo(string source, string delimiter) {
            var index = source.IndexOf(delimiter);
            if (index < 0) {
                return "";
            }
            return source.Substring(0, index);
        }

        public static string SubstringFrom(string source, string delimiter) {
            var index = source.IndexOf(delimiter);
            if (index < 0) {
                return "";
            }
            return source.Substring(index + delimiter.Length);
        }

        public int FindFirstDigit() {
            return FindFirstOf(digits, 0);
        }

        public bool IsAllDigits() {
            // FindFirstNotDigit returns the length when no non-digit is found, so an empty value
            // also counts as all digits.
            return FindFirstNotDigit() == val.Length;
        }

        public int FindFirstNotDigit() {
            return FindFirstNotOf(digits, 0);
        }

        public static int FindFirstNotDigit(string str, int start = 0) {
            return FindFirstNotOf(str, digits, start);
        }

        public int FindFirstAlpha(int start = 0) {
            return FindFirstOf(alpha, start);
        }

        public int FindFirstOf(string p, int start = 0) {
            for (var i = start; i < val.Length; i++) {
                if (p.Contains(val[i])) {
                    return i;
                }
            }
            return val.Length;
        }

        public static string SkipXmlHeader(string s) {
            string header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            if (s.StartsWith(header)) {
                return s.Substring(header.Length);
            }
            return s;
        }

        /// <summary>
        /// Returns val.Length, not -1, when every character from start on is in p; a start at or
        /// past the end also gives val.Length.
        /// </summary>
        public static int FindFirstNotOf(string val, string p, int start = 0) {
            for (var i = start; i < val.Length; i++) {
                if (!p.Contains(val[i])) {
                    return i;
                }
            }
            return val.Length;
        }

        public int FindFirstNotOf(string p, int start = 0) {
            return FindFirstNotOf(val, p, start);
        }

        public static bool IsAlpha(char c) {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        public static bool AnyNullOrEmpty(params string[] strings) {
            foreach (var s in strings) {
                if (string.IsNullOrEmpty(s)) {
                    return true;
                }
            }
            return false;
        }

        public static bool IsNotDigit(char v) {
            return v < '0' || v > '9';
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower; null or any word outside the two lists
        /// gives defValue.
        /// </summary>
        public static bool ToBool(string s, bool defValue) {
            if (s == null) {
                return defValue;
            }
            var ls = s.ToLower();
            if (ls == "y" || ls == "yes" || ls == "on" || ls == "1") {
                return true;
            }
            if (ls == "n" || ls == "no" || ls == "off" || ls == "0") {
                return false;
            }
            return defValue;
        }

        private int ToInt(char c) {
            return c - '0';
        }

        /// <summary>
        /// After reversal the check digit sits at index 0. Even indices are added as they are,
        /// while odd ones are doubled and their two digits summed. For "79927398713" the even part
        /// is 42 and the odd part is 28, giving 70, so the check passes. An empty value sums to 0
        /// and passes.
        /// </summary>
        public bool LuhnCheck() {
            if (!IsAllDigits()) {
                return false;
            }
            val = Reverse();
            var s = 0;
            for (var i = 0; i < val.Length; i += 2) {
                s += ToInt(val[i]);
            }
            for (var i = 1; i < val.Length; i += 2) {
                var n = ToInt(val[i]) * 2;
                s += n / 10 + n % 10;
            }
            return (s % 10 == 0);
        }

        /// <summary>
        /// val[0] needs a non-empty value. Because || stops early, LuhnCheck and its reversal of
        /// val run only when the first character is below '8' and the length is under 20.
        /// </summary>
        internal bool IsToken() {
            return val[0] >= '8' || val.Length >= 20 || !LuhnCheck();
        }

        internal static bool IsToken(string token) {
            return new StringEx(token).IsToken();
        }

        /// <summary>
        /// Static initializers run in textual order, so alpha and alphanum must stay below the sets
        /// they concatenate.
        /// </summary>
        private static string digits = "0123456789";
        private static string upper = "ABCEDFGHIJKLMNOPQRSTUVWXYZ";
        private static string lower = "abcdefghijklmnopqrstuvwxyz";
        private static string alpha = upper + lower;
        private static string alphanum = digits + alpha;

        /// <summary>
        /// The mask always has the same length as the digit run it replaces. Adding mask.Length -
        /// 1, plus the loop's own increment, resumes right after the run: "x4111111111111111y"
        /// becomes "xXXXXXX111111XXXXy".
        /// </summary>
        public static string MaskCardNumbers(string str) {
            var sb = new StringBuilder(str.Length);
            for (var i = 0; i < str.Length; i++) {
                if (IsCardNumber(str, i)) {
                    var mask = MaskCardNumber(str, i);
                    sb.Append(mask);
                    i += mask.Length - 1;
                } else {
                    sb.Append(str[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hides the first six and last four digits and keeps the middle, which is 6 digits for a
        /// 16-digit run and 5 for a 15-digit one.
        /// </summary>
        private static string MaskCardNumber(string str, int i) {
            var card = str.Substring(i, FindFirstNotDigit(str, i) - i);
            return "XXXXXX" + card.Substring(6, card.Length - 10) + "XXXX";
        }

        /// <summary>
        /// Counts the digits from start up to the first non-digit or the end.
        /// </summary>
        private static bool IsCardNumber(string str, int start) {
            var dlen = FindFirstNotDigit(str, start) - start;
            return dlen == 15 || dlen == 16;
        }
    }
}
