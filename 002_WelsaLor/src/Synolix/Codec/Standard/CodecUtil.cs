/*
 * Text conversions for simple values, each as a Parse/Encode pair that uses the invariant culture
 * wherever a culture applies. Parse methods follow the TryParse pattern: a bool result, with the
 * value passed back through out. Encode methods for nullable types map null to a null string and
 * otherwise defer to the non-nullable overload. SimpleCodec joins one such pair into an ICodec, as
 * StringCodec does for strings.
 */
using System;
using System.Globalization;

namespace Synolix.Codec.Standard {
    internal static class CodecUtil {
        #region structures

        /// <summary>
        /// Adapter that forwards Decode and Encode to the two delegates given at construction and
        /// adds no checks of its own.
        /// </summary>
        private class SimpleCodec<T> : ICodec<T> {
            private readonly TryParseFunc<T> _decoder;
            private readonly Converter<T,string> _encoder;

            public SimpleCodec(TryParseFunc<T> decoder, Converter<T,string> encoder) {
                _decoder = decoder;
                _encoder = encoder;
            }
            public bool Decode(string text, out T value) {
                return _decoder(text, out value);
            }

            public string Encode(T value) {
                return _encoder(value);
            }
        }
        public static readonly ICodec<string> StringCodec =
            new SimpleCodec<string>(ParseString, EncodeString);

        #endregion

        #region character

        /// <summary>
        /// Takes only the first character, so "ab" gives 'a'; an empty string fails with ' ' as the
        /// out value.
        /// </summary>
        public static bool ParseChar(string s, out char result) {
            
			if (s.Length == 0) {
				result = ' ';
				return false;
			}
            result = s[0];
			return true;
        }

        public static string EncodeChar(char c) {
			return new string(c, 1);
		}


        public static bool ParseChar( string s, out char? result ) {
            char c ;
            bool rv = ParseChar( s, out c ) ;
            result = c ;
            return rv ;
        }

        public static string EncodeChar(char? c) {
            return (c != null ? EncodeChar(c.Value) : (string)null);
        }

		#endregion

		#region decimal

		public static bool ParseDecimal(string s, out decimal result) {
			s = s.Trim();
            // After trimming, a sign is allowed at either end, plus a decimal point, but no
            // thousands separators or exponent: " -12.50 " and "12.50-" parse to -12.50, while
            // "1,000" and "1e3" fail.
            return Decimal.TryParse(
                s,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out result);
		}

        public static string EncodeDecimal(decimal d) {
            return d.ToString(null, CultureInfo.InvariantCulture);
        }

        public static bool ParseDecimal( string s, out decimal? result ) {
            decimal d ;
            bool rv = ParseDecimal( s, out d ) ;
            result = d ;
            return rv ;
        }

        public static string EncodeDecimal(decimal? d) {
            return (d != null ? EncodeDecimal(d.Value) : (string)null);
        }

		#endregion

		#region guid

		public static bool ParseGuid(string s, out Guid result) {
            s = s.Trim();
            return Guid.TryParse(s, out result);
		}

        public static string EncodeGuid(Guid g) {
            return g.ToString(null, CultureInfo.InvariantCulture);
        }

        public static bool ParseGuid( string s, out Guid? result ) {
            Guid g ;
            bool rv = ParseGuid( s, out g ) ;
            // A failed parse leaves the out value null, so callers can test HasValue.
            result = (rv ? g : (Guid?)null) ;
            return rv ;
        }

        public static string EncodeGuid(Guid? g) {
            return (g != null ? EncodeGuid(g.Value) : (string)null);
        }

		#endregion

		#region integer

		public static bool ParseInt(string s, out int result) {
			NumberStyles style = NumberStyles.Integer;

			// A 0x or 0X prefix switches to hex and is removed, so "0x1F" parses as 31. Hex mode
			// accepts no sign, and a bare "0x" leaves an empty string, which fails.
			if (s.Length >= 2 && s[0] == '0') {
				if (s[1] == 'X' || s[1] == 'x') {
					style = NumberStyles.HexNumber;
					s = s.Substring(2);
				}
			}

			return Int32.TryParse(s, style, CultureInfo.InvariantCulture, out result);
		}

        public static string EncodeInt(int i) {
            return i.ToString(null, CultureInfo.InvariantCulture);
        }

        public static bool ParseInt( string s, out int? result ) {
            int i ;
            bool rv = ParseInt( s, out i ) ;
            result = i ;
            return rv ;
        }

        public static string EncodeInt(int? d) {
            return (d != null ? EncodeInt(d.Value) : (string)null);
        }

		#endregion

		#region string

		/// <summary>
		/// Identity: every input, the empty string included, decodes successfully to itself.
		/// </summary>
		public static bool ParseString(string s, out string result) {
			result = s;
			return true;
		}

		public static string EncodeString(string s) {
			return s;
		}
		#endregion

		#region web boolean

		/// <summary>
		/// Only the exact, case-sensitive strings "Y" and "N" are accepted; "y", "yes" or " Y" fail
		/// with false as the out value.
		/// </summary>
		public static bool ParseBool(string s, out bool result) {
			if (s == "Y") {
				result = true;
				return true;
			}
			if (s == "N") {
				result = false;
				return true;
			}
			result = false;
			return false;
		}

		public static string EncodeBool(bool b) {
			return b ? "Y" : "N";
		}

		public static bool ParseBool(string s, out bool? result) {
			if (s == "Y") {
				result = true;
				return true;
			}
			if (s == "N") {
				result = false;
				return true;
			}
			// Unrecognised input leaves the nullable result null.
			result = null;
			return false;
		}

		public static string EncodeBool(bool? b) {
			return (b != null ? EncodeBool(b.Value) : (string)null);
		}

		#endregion
	}
}
