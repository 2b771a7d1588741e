/*
 * Describes one chip tag by id, name and optional formatter, and turns element values into text or
 * numbers. The formatter's FormatClass picks the numeric decoding. Binary reads the value bytes as
 * a big-endian unsigned number, and Bcd reads each nibble as a decimal digit. Any other class,
 * including Unknown when no formatter is set, makes GetNumericValue throw. GetPrintableValue
 * prefers the formatter's text and otherwise falls back to braces around either ASCII or hex.
 */
using System;
using System.Text;

namespace MsrLib {
	[Serializable]
	public sealed class ChipTagInfo {
		readonly int _tagId;
		readonly string _tagName;
		/// <summary>
		/// May be null, in which case FormatClass reports Unknown and the numeric conversions
		/// throw.
		/// </summary>
		readonly IChipDataElementFormatter _formatter;

		public ChipDataElementFormatClass FormatClass {
			get {
				if (_formatter == null) return ChipDataElementFormatClass.Unknown;
				return _formatter.FormatClass;
			}
		}

		public bool IsInteracTag {
			get {
				// True when the high byte of a two-byte id is 0x10, for example 0x1005. Both
				// 0x9F02 and single-byte ids give false.
				return (_tagId & 0xff00) == 0x1000;
			}
		}

		public int TagId {
			get {
				return _tagId;
			}
		}

		public string TagName {
			get {
				return _tagName;
			}
		}

		public IChipDataElementFormatter Formatter {
			get {
				return _formatter;
			}
		}

		/// <summary>
		/// Ids up to 255 print as two hex digits and larger ones as four, so 0x5A gives "5A" and
		/// 0x9F02 gives "9F02".
		/// </summary>
		internal static string FormatTagId(int tagId) {
			if (tagId <= 255) return tagId.ToString("X2");
			return tagId.ToString("X4");
		}

		public string TagIdString {
			get {
				return FormatTagId(_tagId);
			}
		}

		/// <summary>
		/// Accepts only bytes from 0x20 to 0x7E, so an empty array counts as text.
		/// </summary>
		static bool LooksLikeText(byte[] _value) {
			if (_value == null) return false;
			foreach (byte b in _value) {
				if (b < ' ' || b >= 127)
					return false;
			}
			return true;
		}

		public string GetPrintableValue(ChipDataElement obj) {
			if (obj == null) return null;
			// Any exception from the formatter is swallowed, and the raw rendering below is used
			// instead.
			try {
				if (_formatter != null)
					return _formatter.GetStringValue(obj);
			} catch {
			}
			byte[] value = obj.Value;
			StringBuilder sb = new StringBuilder();
			sb.Append('{');
			if (LooksLikeText(value)) {
				sb.Append(Encoding.ASCII.GetString(value, 0, value.Length));
			} else {
				// Bytes 0x12, 0xAB render as "{0x12ab}".
				sb.EnsureCapacity(4 + value.Length * 2);
				sb.Append("0x");
				for (int i = 0; i < value.Length; ++i)
					sb.Append(value[i].ToString("x2"));
			}
			sb.Append('}');
			return sb.ToString();
		}

		public ChipTagInfo(int tagId, string tagName, IChipDataElementFormatter formatter) {
			this._tagId = tagId;
			// _tagId is assigned first because TagIdString reads it when no name is given.
			this._tagName = tagName ?? TagIdString;
			this._formatter = formatter;
		}

		/// <summary>
		/// The integer result is divided by prescalar as a decimal, so a zero prescalar throws
		/// DivideByZeroException.
		/// </summary>
		public decimal GetBcdValue(ChipDataElement obj, decimal prescalar) {
			return (decimal)GetBcdValue(obj) / prescalar;
		}

		public decimal GetBcdValue(ChipDataElement obj, int exponent) {
			return GetBcdValue(obj, PowersOf10.Get(exponent));
		}

		/// <summary>
		/// Each byte appends its high nibble and then its low nibble as decimal digits. For
		/// example, 0x00, 0x12, 0x34 skips the zero byte and yields 1234. An empty or all-zero
		/// value yields 0.
		/// </summary>
		public int GetBcdValue(ChipDataElement obj) {
			byte[] value = obj.Value;
			int ci = 0;
			// Strip any leading zeros:
			for (; ci < value.Length && value[ci] == 0; ci++) {
			}
			if (ci >= value.Length) return 0;
			int binValue = 0;

			for (; ci < value.Length; ci++) {
				int b = value[ci];
				binValue = binValue * 10 + ((b >> 4) & 0xf);
				binValue = binValue * 10 + (b & 0xf);
			}
			return binValue;
		}

		/// <summary>
		/// Bytes are shifted in most significant first, so 0x01, 0x2C yields 300. An empty or
		/// all-zero value yields 0.
		/// </summary>
		public int GetBinValue(ChipDataElement obj) {
			byte[] value = obj.Value;
			int ci = 0;
			// Strip any leading zeros:
			for (; ci < value.Length && value[ci] == 0; ci++) {
			}
			if (ci >= value.Length) return 0;
			int binValue = 0;

			for (; ci < value.Length; ci++) {
				int b = value[ci];
				binValue <<= 8;
				binValue |= b;
			}
			return binValue;
		}

		public decimal GetBinValue(ChipDataElement obj, int exponent) {
			return (decimal)GetBinValue(obj) / PowersOf10.Get(exponent);
		}

		public int GetNumericValue(ChipDataElement obj) {
			switch (FormatClass) {
				case ChipDataElementFormatClass.Binary:
					return GetBinValue(obj);
				case ChipDataElementFormatClass.Bcd:
					return GetBcdValue(obj);
			}
			throw new NotSupportedException(string.Format("No integer conversion defined for tag {0} with format class {1}", FormatTagId(obj.TagId), FormatClass));
		}

		/// <summary>
		/// Uses the same format-class dispatch as the integer overload, then divides the decoded
		/// value by PowersOf10.Get(exponent).
		/// </summary>
		public decimal GetNumericValue(ChipDataElement obj, int exponent) {
			decimal value;
			switch (FormatClass) {
				case ChipDataElementFormatClass.Binary:
					value = (decimal)GetBinValue(obj);
					break;
				case ChipDataElementFormatClass.Bcd:
					value = (decimal)GetBcdValue(obj);
					break;
				default:
					throw new NotSupportedException(string.Format("No integer conversion defined for tag {0} with format class {1}", FormatTagId(obj.TagId), FormatClass));
			}
			return value / PowersOf10.Get(exponent);
		}
	}
}
