using System;
using System.Linq;
using System.Text;

namespace MsrLib
{
	/// <summary>
	/// Utilities for working with hex representations of data.
	/// </summary>
	public static class HexUtil
	{
		/// <summary>
		/// Convert a one-character number into a single hex digit.
		/// </summary>
		/// <param name="x">Value in range 0–15</param>
		/// <returns>a lower-case hex digit that corresponds with <paramref name="x"/>.</returns>
		public static char ToHexDigit(int x)
		{
			return HexMap[x];
		}

		/// <summary>
		/// Convert a one-character number into a single hex digit.
		/// </summary>
		/// <param name="x">Value in range 0–15</param>
		/// <returns>a upper-case hex digit that corresponds with <paramref name="x"/>.</returns>
		public static char ToHexDigitUpper(int x)
		{
			return HexMapUpper[x];
		}

		/// <summary>
		/// Convert a single hex digit (0-9, a-f or A-F) into a number in range 0-15.
		/// </summary>
		/// <param name="c">Hex digit</param>
		/// <returns>Value in range 0-15</returns>
		public static byte FromHexDigit(char c)
		{
			// This code takes advantage of the layout of the ASCII digits/uc/lc.
			if (c >= 0x7E)
				return 255;
			// Digits are tested before the case fold because OR-ing 0x20 into '0'..'9' leaves them
			// unchanged, but the branch order keeps the digit arithmetic separate from the letter
			// arithmetic.
			if (c >= '0' && c <= '9')
				return (byte)(c - '0');
			// Setting bit 0x20 maps 'A'..'F' onto 'a'..'f', so one range test covers both cases;
			// for example 'C' (0x43) becomes 'c' (0x63) and yields 12.
			c = (char)(c | 0x20);
			// Any folded character at or above 'a' gets letter arithmetic, so 'g' returns 16 and
			// 'z' returns 35; these out-of-range values are passed on and not rejected.
			if (c >= 'a')
				return (byte)(c - 'a' + 10);
			// Folded characters below 'a' that are not digits come back as their own 7-bit code,
			// which is always 32 or more, so callers can spot a non-hex character by a result of
			// 16 or more.
			return (byte)(c & 0x7f); //This Op will force overflow ASCII symbols to >= 16 thus failing requirement
		}

		/// <summary>
		/// Convert a string of hex digits into a byte[].
		/// The length of the result will be exactly half the length of the input string.
		/// </summary>
		/// <param name="s">String of hex digits, must have even length.</param>
		public static byte[] HexToBytes(char[] s)
		{
			if (s == null)
				return null;
			// An odd trailing character is ignored because the result length rounds down; "abc"
			// yields one byte.
			int n = s.Length / 2;
			byte[] ba = new byte[n];
			for (int i = 0, j = 0; i < ba.Length; i++)
			{
				// The high nibble is read first, so "1F" gives 0x1F. A non-hex digit returns 255
				// or another value of 16 or more, and its extra bits are kept until the cast
				// below.
				int value = FromHexDigit(s[j++]) << 4 | FromHexDigit(s[j++]);
				// The cast keeps only the low 8 bits of the combined value.
				ba[i] = (byte)value;
			}
			return ba;
		}

		public static string HexFromAscii(string input)
		{
			// Both null and empty input throw, so an empty string never returns an empty hex
			// string.
			if (string.IsNullOrEmpty(input))
				throw new ArgumentNullException("input");

			StringBuilder hexResp = new StringBuilder();
			// Each UTF-16 char is written as at least two upper-case digits; chars above 0xFF
			// produce more than two digits, so the output length is not always twice the input
			// length.
			foreach (char digit in input)
				hexResp.AppendFormat(@"{0:X2}", (int)digit);

			return hexResp.ToString().Trim();
		}

		public static string HexToAscii(string hexString)
		{
			string ascii = string.Empty;
			// Expects even length; an odd length makes Substring throw on the last pair.
			for (int i = 0; i < hexString.Length; i += 2)
			{
				String hs = string.Empty;
				hs = hexString.Substring(i, 2);
				// Convert.ToUInt32 with base 16 throws FormatException on a non-hex pair, unlike
				// HexToBytes, which never throws for bad digits.
				uint decval = Convert.ToUInt32(hs, 16);
				char character = Convert.ToChar(decval);
				// String concatenation in a loop copies the result on every pair, so the cost
				// grows with the square of the length.
				ascii += character;
			}
			return ascii;
		}

		/// <summary>
		/// Convert a string of hex digits into a byte[].
		/// The length of the result will be exactly half the length of the input string.
		/// </summary>
		/// <param name="s">String of hex digits, must have even length.</param>
		public static byte[] HexToBytes(string s)
		{
			if (s == null)
				return null;
			int n = s.Length / 2;
			byte[] ba = new byte[n];
			for (int i = 0, j = 0; i < ba.Length; i++)
			{
				int value = FromHexDigit(s[j++]) << 4 | FromHexDigit(s[j++]);
				ba[i] = (byte)value;
			}
			return ba;
		}

		/// <summary>
		/// Convert a byte[] into a hex string.
		/// </summary>
		/// <param name="b">Binary input</param>
		/// <returns>String version of input</returns>
		public static string HexFromBytes(byte[] b)
		{
			if (b == null)
				return null;
			return HexFromBytes(b, 0, b.Length);
		}

		/// <summary>
		/// Convert a byte[] into a hex string, separating into
		/// groups.
		/// </summary>
		/// <param name="b">Binary input</param>
		/// <param name="sep_every">The number of bytes of input that will be written to the output before the separator string, or 0 for no separators.</param>
		/// <param name="separator">The string to write every <paramref name="sep_every"/> bytes, or null for no separators.</param>
		/// <returns>String version of input with separator(s)</returns>
		public static string HexFromBytes(byte[] b, int sep_every, string separator)
		{
			if (b == null)
				return null;
			return HexFromBytes(b, 0, b.Length, sep_every, separator);
		}

		/// <summary>
		/// Convert a byte[] into a hex string.
		/// </summary>
		/// <param name="sb">Where the output is written</param>
		/// <param name="ba">Binary input</param>
		/// <param name="start">The starting index of values to convert</param>
		/// <param name="length">The number of values to convert</param>
		public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length)
		{
			// Reserves exactly two characters per byte so the appends never need to grow the
			// buffer.
			sb.EnsureCapacity(sb.Length + (length * 2));
			int end = start + length;
			for (int i = start; i < end; i++)
			{
				byte b = ba[i];
				// High nibble first, lower-case digits; 0xA7 becomes "a7".
				sb.Append(HexMap[(b >> 4) & 0x0F]);
				sb.Append(HexMap[b & (0x0F)]);
			}
		}

		/// <summary>
		/// Convert a byte[] into a hex string, separating into
		/// groups.
		/// </summary>
		/// <param name="sb">Where the output is written</param>
		/// <param name="ba">Binary input</param>
		/// <param name="start">The index into <paramref name="ba"/> to start reading.</param>
		/// <param name="length">The number of entries in <paramref name="ba"/> to read.</param>
		/// <param name="sep_every">The number of bytes of input that will be written to the output before the separator string, or 0 for no separators.</param>
		/// <param name="separator">The string to write every <paramref name="sep_every"/> bytes, or null for no separators.</param>
		public static void HexFromBytes(StringBuilder sb, byte[] ba, int start, int length, int sep_every, string separator)
		{
			// A zero or negative group size, or a null or empty separator, falls back to plain
			// output with no separators.
			if (sep_every <= 0 || String.IsNullOrEmpty(separator))
			{
				HexFromBytes(sb, ba, start, length);
				return;
			}

			// Capacity is reserved for the hex digits only; separators can still make the builder
			// grow.
			sb.EnsureCapacity(sb.Length + (length * 2));
			int end = start + length;
			// A countdown resets after each separator, so with sep_every 2 and separator ":" the
			// bytes 01 02 03 04 give "0102:0304:". A separator also follows the last full group.
			int next_sep = sep_every;
			for (int i = start; i < end; i++)
			{
				byte b = ba[i];
				sb.Append(HexMap[(b >> 4) & 0x0F]);
				sb.Append(HexMap[b & (0x0F)]);
				if (--next_sep == 0)
				{
					sb.Append(separator);
					next_sep = sep_every;
				}
			}
		}

		/// <summary>
		/// Convert a byte[] into a hex string.
		/// </summary>
		/// <param name="b">Binary input</param>
		/// <param name="start">The index into <paramref name="b"/> to start reading.</param>
		/// <param name="length">The number of entries in <paramref name="b"/> to read.</param>
		/// <returns>String version of input</returns>
		public static string HexFromBytes(byte[] b, int start, int length)
		{
			if (b == null)
				return null;
			// Checked before allocating so a zero length returns an empty string without touching
			// start.
			if (length == 0)
				return string.Empty;
			StringBuilder sb = new StringBuilder(length * 2);
			HexFromBytes(sb, b, start, length);
			return sb.ToString();
		}

		/// <summary>
		/// Convert a byte[] into a hex string, separating into
		/// groups.
		/// </summary>
		/// <param name="b">Binary input</param>
		/// <param name="start">The index into <paramref name="b"/> to start reading.</param>
		/// <param name="length">The number of entries in <paramref name="b"/> to read.</param>
		/// <param name="sep_every">The number of bytes of input that will be written to the output before the separator string, or 0 for no separators.</param>
		/// <param name="separator">The string to write every <paramref name="sep_every"/> bytes, or null for no separators.</param>
		/// <returns>String version of input with separator(s)</returns>
		public static string HexFromBytes(byte[] b, int start, int length, int sep_every, string separator)
		{
			if (b == null)
				return null;
			if (length == 0)
				return string.Empty;
			if (sep_every <= 0 || string.IsNullOrEmpty(separator))
				return HexFromBytes(b, start, length);

			StringBuilder sb = new StringBuilder(length * 2);
			HexFromBytes(sb, b, start, length, sep_every, separator);
			return sb.ToString();
		}

		/// <summary>
		/// Convert a string of hex digits into a byte[].
		/// The length of the result will be exactly half the length of the input string.
		/// </summary>
		/// <param name="s">String of hex digits, must have even length.</param>
		/// <param name="prepad">Prepend this number of zeroes.</param>
		public static byte[] HexToBytes(string s, int prepad)
		{
			if (s == null)
				return null;
			int n = s.Length / 2;
			// The first prepad bytes are left at zero by the array allocation; "ff" with prepad 2
			// gives 00 00 ff.
			byte[] ba = new byte[prepad + n];
			for (int i = prepad, j = 0; i < ba.Length; i++)
			{
				// Uses HexToDigit instead of FromHexDigit, so a non-hex character decodes as 0xFF
				// per nibble, because IndexOf returns -1.
				int value = HexToDigit(s[j++]) << 4 | HexToDigit(s[j++]);
				ba[i] = (byte)value;
			}
			return ba;
		}

		public static byte HexToDigit(char c)
		{
			// Folding to lower case lets one lower-case table serve both cases.
			c = (char)(c | 0x20);
			// A character not found in the table gives -1, which the cast turns into 255.
			return (byte)HexMap.IndexOf(c);
		}

		static readonly string HexMap = "0123456789abcdef";
		static readonly string HexMapUpper = "0123456789ABCDEF";
	}
}
