using System;
using System.IO;
using System.Text;

namespace MsrLib
{
	/// <summary>
	/// ByteArrayBuilder is used to append byte array and encodable member.
	/// </summary>
	[Serializable]
	public sealed class ByteArrayBuilder
	{
		readonly MemoryStream _ms;
		readonly Encoding _encoding;

		/// <summary>
		/// Creates a <see cref="ByteArrayBuilder"/> with the initial 
		/// capacity (size of Byte Array in memory) of 8, and character encoding
		/// of <see cref="Encoding.ASCII"/>.
		/// </summary>
		public ByteArrayBuilder()
			:this(Encoding.ASCII,8)
		{
		}

		/// <summary>
		/// Creates a <see cref="ByteArrayBuilder"/> with the initial capacity
		/// set to a specified value, and character encoding of <see cref="Encoding.ASCII"/>.
		/// </summary>
		/// <param name="initialCapacity">
		/// Initial number of bytes allocated for byte array.
		/// </param>
		public ByteArrayBuilder(int initialCapacity)
			:this(Encoding.ASCII,initialCapacity)
		{
		}

		/// <summary>
		/// Creates a <see cref="ByteArrayBuilder"/> with the initial capacity
		/// of 8, and the specified character encoding.
		/// </summary>
		public ByteArrayBuilder(Encoding encoding)
			:this(encoding,8)
		{
		}

		readonly char[] onechar = new char[1];
		/// <summary>
		/// A shared scratch buffer used by the character and number appends; 16 bytes limit the
		/// decimal and hex digit counts, and these methods are not safe to call from several
		/// threads at once.
		/// </summary>
		readonly byte[] char_bytes = new byte[16];

		/// <summary>
		/// Creates a <see cref="ByteArrayBuilder"/> with the initial capacity and
		/// the specified character encoding.
		/// </summary>
		public ByteArrayBuilder(Encoding encoding,int initialCapacity)
		{
			_ms=new MemoryStream(initialCapacity);
			_encoding = encoding;
		}

		/// <summary>
		/// Gets the current number of bytes allocated for this instance.
		/// </summary>
		public int Length { get { return (int)_ms.Length; } }

		/// <summary>
		/// Gets the maximum number of bytes which can currently be contained
		/// in memory allocated by this instance.
		/// </summary>
		public int Capacity { get { return _ms.Capacity; } }

		/// <summary>
		/// Capacity hint; the underlying stream grows on its own, so this does nothing.
		/// </summary>
		public void EnsureCapacity(int size)
		{
		}

		/// <summary>
		/// Appends specified byte to array.
		/// </summary>
		/// <param name="b">Byte to append</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(byte b)
		{
			_ms.WriteByte(b);
			return this;
		}

		/// <summary>
		/// Appends character to array using the builder's encoding.
		/// </summary>
		/// <param name="ch">Character to append</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(char ch)
		{
			onechar[0] = ch;
			// Multi-byte encodings can give several bytes for one character; the 16-byte scratch
			// buffer fits any single char.
			int n = _encoding.GetBytes(onechar, 0, 1, char_bytes, 0);
			return Append(char_bytes,0,n);
		}

		/// <summary>
		/// Appends character to array repeatedly
		/// </summary>
		/// <param name="ch">Character to append</param>
		/// <param name="repeatCount">Number of times the character is appended</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(char ch, int repeatCount)
		{
			onechar[0] = ch;
			int n=_encoding.GetBytes(onechar, 0, 1, char_bytes, 0);

			EnsureCapacity((int)(_ms.Length+n*repeatCount));

			for (int i = 0; i < repeatCount; i++)
				Append(char_bytes,0, n);

			return this;
		}

		/// <summary>
		/// Formats string array using current culture.
		/// </summary>
		/// <param name="format">Composite formatting string.</param>
		/// <param name="args">Array of objects to format.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendFormat(string format, params object[] args)
		{
			return AppendFormat(null, format, args);
		}

		/// <summary>
		/// Formats string array using specified culture.
		/// </summary>
		/// <param name="provider"><seealso cref="IFormatProvider"/> object</param>
		/// <param name="format">Composite formatting string.</param>
		/// <param name="args">Array of objects to format.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendFormat(IFormatProvider provider, string format, params object[] args)
		{
			return Append(string.Format(provider, format, args));
		}

		/// <summary>
		/// Appends a copy of the specified string to this instance.
		/// </summary>
		/// <param name="s">The string to append.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(string s)
		{
			if (s == null)
				return this;

			return Append(_encoding.GetBytes(s));
		}

		/// <summary>
		/// Appends a substring to this instance.
		/// </summary>
		/// <param name="s">The source string.</param>
		/// <param name="offset">The zero-based starting position in string.</param>
		/// <param name="count">The number of characters to append.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(string s, int offset, int count)
		{
			return Append(s.Substring(offset, count));
		}

		/// <summary>
		/// Appends an array of unicode char[] converting it to a byte array
		/// of chars.
		/// </summary>
		/// <param name="s">The source string.</param>
		/// <param name="offset">The zero-based starting position in string.</param>
		/// <param name="count">The number of characters to append.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(char[] s,int offset,int count)
		{
			// Only the (null, 0, 0) call is a no-op; a null array with other arguments still goes
			// to the encoder.
			if (s == null && offset == 0 && count == 0)
				return this;
			return Append(_encoding.GetBytes(s,offset,count));
		}

		/// <summary>
		/// Appends a copy of byte array to this instance.
		/// </summary>
		/// <param name="b">The byte array to append.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(byte[] b)
		{
			if (b == null)
				return this;
			return Append(b,0,b.Length);
		}

		/// <summary>
		/// Appends a copy of byte array to this instance.
		/// </summary>
		/// <param name="b">The byte array to append.</param>
		/// <param name="offset">The zero-based starting position in string.</param>
		/// <param name="count">The number of characters to append.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder Append(byte[] b, int offset, int count)
		{
			if (b == null && offset == 0 && count == 0)
				return this;

			_ms.Write(b, offset, count);
			return this;
		}


		/// <summary>
		/// Converts long to array of bytes and appends to the byte array.
		/// </summary>
		/// <param name="value">
		/// A <see cref="long"/> that evaluates to the value to compute
		/// BCD array for
		/// </param>
		/// <param name="num_digits">
		/// An int that evaluates to the number of digits in the input string (size of BCD 
		/// array). If the input string does not have enough digits it will be padded using 
		/// leading zeros.
		/// </param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendBcd(long value, int num_digits)
		{
			// Two digits go in each byte, so an odd digit count adds a leading zero nybble.
			// Example: 1234 with 4 digits gives 0x12 0x34.
			int n = (num_digits + 1) / 2;
			for (int digit = n - 1; digit >= 0; digit--)
			{
				byte b;
				// When the value runs out, the remaining leading bytes become zero; digits beyond
				// num_digits are dropped without any error.
				if (value == 0)
					b = 0;
				else
				{
					// Each step takes two digits; the one taken first becomes the low nybble.
					// Example: 34 gives 4|(3<<4) = 0x34.
					b = (byte)(value % 10);
					value /= 10;
					b |= (byte)((value % 10) << 4);
					value /= 10;
				}
				char_bytes[digit] = b;
			}
			return Append(char_bytes, 0, n);
		}

		/// <summary>
		/// Converts integer to array of bytes and appends to end of the byte array.
		/// </summary>
		/// <param name="value">
		/// An int that evaluates to the value to compute
		/// BCD array for
		/// </param>
		/// <param name="num_digits">
		/// An int that evaluates to the number of digits in the input string (size of BCD 
		/// array). If the input string does not have enough digits it will be padded using 
		/// leading zeros.
		/// </param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendBcd(int value, int num_digits)
		{
			int n = (num_digits + 1) / 2;
			for (int digit = n - 1; digit >= 0; digit--)
			{
				byte b;
				if (value == 0)
					b = 0;
				else
				{
					b = (byte)(value % 10);
					value /= 10;
					b |= (byte)((value % 10) << 4);
					value /= 10;
				}
				char_bytes[digit] = b;
			}
			return Append(char_bytes, 0, n);
		}

		private static byte ToHexDigit(byte b)
		{
			// 0-9 become ASCII '0'-'9' and 10-15 become 'A'-'F', always upper case.
			if (b < 10) return (byte)(b | '0');
			else return (byte)((b + 'A') - 10);
		}

		/// <summary>
		/// Converts integer to decimal array of bytes and appends to end of the byte array.
		/// </summary>
		/// <param name="value">An int that evaluates to the value to compute
		/// char array for.</param>
		/// <param name="num_digits">An int that evaluates to the number of digits in the input string
		/// (size of char array). If the input string does not have enough digits it will be
		/// padded using leading zeros.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendDec(long value, int num_digits)
		{
			var bufa = char_bytes;
			int n = 0;
			// The digits are written from the end of the 16-byte scratch buffer, so at most 16
			// digits come out; extra high digits are silently cut off.
			while (n < bufa.Length && n < num_digits)
			{
				byte b;
				if (value == 0)
					b = (byte)'0';
				else
				{
					// A negative value gives negative remainders, so the digit bytes are not valid
					// ASCII digits.
					byte digit = (byte)(value % 10);
					value /= 10;
					b = (byte)(digit | '0');
				}
				bufa[bufa.Length - n - 1] = b;
				n++;
			}
			// Example: 42 with 5 digits appends "00042".
			return Append(bufa, bufa.Length - n, n);
		}

		/// <summary>
		/// Converts integer to decimal array of bytes and appends to end of the byte array.
		/// </summary>
		/// <param name="value">An int that evaluates to the value to compute
		/// char array for.</param>
		/// <param name="num_digits">An int that evaluates to the number of digits in the input string
		/// (size of char array). If the input string does not have enough digits it will be
		/// padded using leading zeros.</param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendDec(int value, int num_digits)
		{
			var bufa = char_bytes;
			int n = 0;
			while (n < bufa.Length && n < num_digits)
			{
				byte b;
				if (value == 0)
					b = (byte)'0';
				else
				{
					byte digit = (byte)(value % 10);
					value /= 10;
					b = (byte)(digit | '0');	 
				}
				bufa[bufa.Length - n - 1] = b;
				n++;
			}
			return Append(bufa, bufa.Length - n, n);
		}

		/// <summary>
		/// Converts byte array to a string of uppercase hexadecimal notation.
		/// </summary>
		/// <param name="value">byte array to convert</param>
		public ByteArrayBuilder AppendHex(byte[] value)
		{
			// Every byte becomes two upper-case ASCII hex characters; a null array throws.
			EnsureCapacity(Length + value.Length * 2);
			foreach (byte by in value)
			{
				byte mb = (byte)(by >> 4);
				Append(ToHexDigit(mb));
				
				byte nbb = (byte)(by&0xF);
				Append(ToHexDigit(nbb));
			}
			return this;
		}

		/// <summary>
		/// Converts integer to hexadecimal array of bytes and appends to end of the byte array.
		/// </summary>
		/// <param name="value">
		/// An int that evaluates to the value to compute
		/// hex array for.
		/// </param>
		/// <param name="num_digits">
		/// An int that evaluates to the number of digits in the input string
		/// (size of hex array). If the input string does not have enough 
		/// digits it will be padded using leading zeros.
		/// </param>
		/// <returns>A reference to this instance after the append operation
		/// has completed.</returns>
		public ByteArrayBuilder AppendHex(int value, int num_digits)
		{
			var bufa = char_bytes;
			int n = 0;
			while (n < bufa.Length && n < num_digits)
			{
				byte b;
				if (value == 0)
					b = (byte)'0';
				else
				{
					b = ToHexDigit((byte)(value & 0xF));
					// An arithmetic shift keeps a negative value negative, so it never reaches 0;
					// the digit count alone ends the loop. Example: 255 with 4 digits gives
					// "00FF".
					value >>= 4;
				}
				bufa[bufa.Length-n-1] = b;
				n++;
			}

			return Append(bufa, bufa.Length - n, n);
		}

		/// <summary>
		/// Returns a new byte array built from the Bytes added into this instance.
		/// </summary>
		/// <returns>
		/// A new array of bytes containing the bytes appended to this instance.
		/// </returns>
		public byte[] ToByteArray()
		{
			return _ms.ToArray();
		}
	}
}
