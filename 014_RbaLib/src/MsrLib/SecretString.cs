using System;
using System.Text;

namespace MsrLib
{
	/// <summary>
	/// Sensitive card data (track data, keyed PAN) held as single-byte characters in a buffer that
	/// the owner can wipe with Clear(). It is not turned into a string by accident: ToString()
	/// gives a masked value, and the clear text comes only from ToNativeString() or the explicit
	/// cast. Disposing it wipes the buffer.
	/// </summary>
	[Serializable]
	public sealed class SecretString : IDisposable
	{
		private byte[] _data;

		private SecretString(byte[] data)
		{
			_data = data;
		}

		public static SecretString CreateFrom(byte[] buffer, int offset, int count)
		{
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, offset, data, 0, count);
			return new SecretString(data);
		}

		public static explicit operator SecretString(byte[] data)
		{
			return data == null ? null : CreateFrom(data, 0, data.Length);
		}

		public static explicit operator SecretString(string s)
		{
			return s == null ? null : new SecretString(Encoding.GetEncoding(28591).GetBytes(s));
		}

		public static explicit operator string(SecretString s)
		{
			return s == null ? null : s.ToNativeString();
		}

		/// <summary>
		/// A copy of the characters as bytes.
		/// </summary>
		public static explicit operator byte[](SecretString s)
		{
			return s == null ? null : (byte[])s._data.Clone();
		}

		public int Length { get { return _data.Length; } }

		public char this[int index] { get { return (char)_data[index]; } }

		/// <summary>
		/// A copy of the bytes, held for a using block: disposing it wipes the copy.
		/// </summary>
		public SecretBuffer GetBuffer()
		{
			return new SecretBuffer((byte[])_data.Clone());
		}

		public string ToNativeString()
		{
			return Encoding.GetEncoding(28591).GetString(_data);
		}

		public int IndexOf(char c)
		{
			return IndexOf(_data, c, 0);
		}

		public int IndexOf(char c, int startIndex)
		{
			return IndexOf(_data, c, startIndex);
		}

		public static int IndexOf(byte[] data, char c, int startIndex)
		{
			return Array.IndexOf(data, (byte)c, startIndex);
		}

		public static int IndexOf(byte[] data, byte b, int startIndex)
		{
			return Array.IndexOf(data, b, startIndex);
		}

		/// <summary>
		/// A part as a plain string, for the parts of track data that are not secret (name,
		/// expiry, service code).
		/// </summary>
		public string Substring(int startIndex)
		{
			return Substring(startIndex, _data.Length - startIndex);
		}

		public string Substring(int startIndex, int length)
		{
			return Encoding.GetEncoding(28591).GetString(_data, startIndex, length);
		}

		/// <summary>
		/// A part that stays secret (the PAN).
		/// </summary>
		public SecretString Subarray(int startIndex, int length)
		{
			return CreateFrom(_data, startIndex, length);
		}

		/// <summary>
		/// Overwrites the buffer with zeros and leaves an empty string.
		/// </summary>
		public void Clear()
		{
			Array.Clear(_data, 0, _data.Length);
			_data = new byte[0];
		}

		/// <summary>
		/// Every character but the first <paramref name="showFirst"/> and the last
		/// <paramref name="showLast"/> is replaced by <paramref name="maskChar"/>.
		/// </summary>
		public string GetMasked(int showFirst, int showLast, char maskChar)
		{
			char[] r = new char[_data.Length];
			for (int i = 0; i < r.Length; ++i)
				r[i] = (i < showFirst || i >= r.Length - showLast) ? (char)_data[i] : maskChar;
			return new string(r);
		}

		public void Dispose()
		{
			Clear();
		}

		public override string ToString()
		{
			return new string('*', _data.Length);
		}
	}
}
