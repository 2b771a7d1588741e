/*
 * Reads strings and bytes from a received message buffer at a movable offset, decoding text as
 * Latin-1 through GarlerixData.TextEncoding. No method checks bounds, so callers must keep offsets
 * and lengths inside the buffer.
 */
using System;
using System.IO;
using System.Text;
using MsrLib;

namespace MelraRo
{
	internal static class GarlerixData
	{
		public static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);
		// Codepage 28591 is the ISO-8859-1 encoding. It maps straight bytes 00 to to FF into the
		// 16-bit unicode values U+0000 to U+00FF:
		// https://en.wikipedia.org/wiki/ISO/IEC_8859-1
	}

	/// <summary>
	/// Because this is a mutable struct, a copy made by assignment or by passing by value keeps its
	/// own position, so reads through the copy leave the original where it was.
	/// </summary>
	internal struct GarlerixMessageReader
	{
		private readonly byte[] _buffer;
		private int _offset;

		public GarlerixMessageReader(byte[] buffer) {
			_buffer = buffer;
			_offset = 0;
		}

		public int Seek(int offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin: _offset = offset; break;
				case SeekOrigin.Current: _offset += offset; break;
				case SeekOrigin.End: _offset = _buffer.Length + offset; break;
			}
			return _offset;
		}

		public string ReadDelimitedString(byte delimiter)
		{
			// On "ab", FS, "c" read from 0 with FS as the delimiter, this returns "ab" and leaves
			// the position at 3. With no delimiter it reads to the end, and the position becomes
			// Length+1, which still counts as EOF.
			var sp = IndexOfOrEnd(delimiter);
			var str = ReadString(sp - _offset);
			_offset = sp + 1;
			return str;
		}


		public string ReadString(int num_bytes)
		{
			if (num_bytes == 0) return string.Empty;
			return ReadString(num_bytes, GarlerixData.TextEncoding);
		}

		public string ReadString(int num_bytes, Encoding e)
		{
			var text = e.GetString(_buffer, _offset, num_bytes);
			_offset += num_bytes;
			return text;
		}

		public SecretString ReadSecretString(int num_bytes) {
			var ss = SecretString.CreateFrom(_buffer, _offset, num_bytes);
			_offset += num_bytes;
			return ss;
		}

		public bool EOF { get { return _offset >= _buffer.Length; } }

		/// <summary>
		/// The index is relative to the current position, not to the start of the buffer.
		/// </summary>
		public byte this[int offset] { get { return _buffer[_offset + offset]; } }

		public byte ReadByte() { return _buffer[_offset++]; }

		public void Skip(int count) { _offset += count; }
		
		public int CurrentPosition { get { return _offset; } set { _offset = value; } }

		public int IndexOfOrNegative(byte b) { return Array.IndexOf(_buffer, b, _offset); }

		public int IndexOfOrEnd(byte b)
		{
			var idx = Array.IndexOf(_buffer, b, _offset);
			if (idx >= 0) return idx;
			return _buffer.Length;
		}
	}
}
