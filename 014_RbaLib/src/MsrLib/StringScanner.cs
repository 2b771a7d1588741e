using System;

namespace MsrLib
{
	/// <summary>
	/// Reads a string from left to right in fixed-size pieces (fields of terminal messages, lines
	/// of an INI file). Reading past the end throws ArgumentOutOfRangeException.
	/// </summary>
	public sealed class StringScanner
	{
		private readonly string _s;
		private int _offset;

		public StringScanner(string s) : this(s, 0)
		{
		}

		public StringScanner(string s, int offset)
		{
			if (s == null)
				throw new ArgumentNullException("s");
			if (offset < 0 || offset > s.Length)
				throw new ArgumentOutOfRangeException("offset");
			_s = s;
			_offset = offset;
		}

		public int Offset { get { return _offset; } set { _offset = value; } }

		public int CharsLeft { get { return _s.Length - _offset; } }

		public char PeekChar
		{
			get
			{
				if (_offset >= _s.Length)
					throw new ArgumentOutOfRangeException("PeekChar", "No characters left");
				return _s[_offset];
			}
		}

		public char ReadChar()
		{
			char c = PeekChar;
			++_offset;
			return c;
		}

		public string ReadString(int length)
		{
			if (length < 0 || length > CharsLeft)
				throw new ArgumentOutOfRangeException("length", "Not enough characters left");
			string r = _s.Substring(_offset, length);
			_offset += length;
			return r;
		}

		public SecretString ReadSecretString(int length)
		{
			return (SecretString)ReadString(length);
		}
	}
}
