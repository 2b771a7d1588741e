/*
 * Turns a Base64 signature string in the extended Hypercom format into SigCapPoints.
 * HypercomExtSigDecoder reads the header and then walks a bit stream in which each symbol starts
 * with one flag bit: 1 is an absolute pen move, and 0 is a drawn point given as two 6-bit signed
 * deltas from the last position. GarlerixSigDataParser loops until the decoder reports EOF, turns
 * moves into pen-up markers and shifts drawn points so that the smallest X and Y become 0.
 */
using System;
using System.Collections.Generic;
using MsrLib;

namespace MelraRo
{
	internal struct HypercomSigCapPoint
	{
		public bool MoveOnly;
		public short X;
		public short Y;
		public HypercomSigCapPoint(bool moveOnly, int x, int y)
		{
			MoveOnly = moveOnly;
			X = (short)x;
			Y = (short)y;
		}
	}

	internal struct HypercomExtSigDecoder
	{
		#region Decoding definitions
		/*
			* In the extended hypercom signature format, all multibyte numbers
			* are UINT16 (big-endian) unless otherwise specified.
			*
			* Header: hex offset
			*
			*   ID (uint8)          00
			*   header length       01
			*   X-Resolution        02
			*   Y-Resolution        04
			*   X-Graph Size        06
			*   Y-Graph Size        08
			*
			* The point data begins at offset 2 + header length.
			* */
		#endregion

		#region Manipulating low-level 13-bit sequences

		private readonly byte[] buffer;
		/// <summary>
		/// offset is the byte being read; bitsLeft counts the unread bits in it, from 8 down to 1,
		/// which are read most significant first.
		/// </summary>
		private int offset;
		private byte bitsLeft;

		private static int Decode6BitSigned(int b)
		{
			int result = b & 0x3F;
			// Bit 5 is the sign: 0x05 decodes to 5, while 0x3E is XORed to 0x01, incremented to 2
			// and returned as -2.
			if ((b & 0x20) != 0) // backwards!
			{
				// one's complement
				result ^= 0x3F;  // XOR.. 0b111111
				result++;
				return -result; // /!\ negate!!
			}
			return result;
		}

		private int _x;
		private int _y;

		private const byte BITS_PER_BYTE = 8;
		private readonly byte MOVE_X_SIZE_BITS;
		private const byte MOVE_Y_SIZE_BITS = 10;
		private const byte DRAW_X_SIZE_BITS = 6;
		private const byte DRAW_Y_SIZE_BITS = 6;
		/// <summary>
		/// Thirteen bits: the flag bit plus both 6-bit deltas, the smallest symbol.
		/// </summary>
		private const int MIN_BITS_PER_SYMBOL = DRAW_X_SIZE_BITS + DRAW_Y_SIZE_BITS + 1;
		private const int MIN_BYTES_PER_SYMBOL = 2;

		private readonly int xRes, yRes, xSize, ySize;

		private const int
			OFFSET_ID = 0,
			OFFSET_HDRLEN = 1,
			OFFSET_XRES = 2,
			OFFSET_YRES = 4,
			OFFSET_XSIZE = 6,
			OFFSET_YSIZE = 8;

		#endregion

		public HypercomExtSigDecoder(byte[] buffer)
		{
			// A buffer shorter than 10 bytes has no header, so the sizes are 0 and offset starts
			// at the end, which makes EOF true at once. Otherwise point data starts at 2 plus the
			// header-length byte, clamped to the buffer length.
			bool hasHeader = buffer.Length >= OFFSET_YSIZE + 2;
			this.xRes = hasHeader ? ntohs(buffer, OFFSET_XRES) : 0;
			this.yRes = hasHeader ? ntohs(buffer, OFFSET_YRES) : 0;
			this.xSize = hasHeader ? ntohs(buffer, OFFSET_XSIZE) : 0;
			this.ySize = hasHeader ? ntohs(buffer, OFFSET_YSIZE) : 0;
			// An X resolution above 1024 widens absolute X to 11 bits, so a move then takes
			// 1+11+10 bits instead of 1+10+10.
			if (xRes > 1024)
				MOVE_X_SIZE_BITS = 11;
			else
				MOVE_X_SIZE_BITS = 10;

			this.buffer = buffer;
			this.offset = hasHeader ? Math.Min(2 + buffer[OFFSET_HDRLEN], buffer.Length) : buffer.Length;
			this.bitsLeft = BITS_PER_BYTE;

			this._x = 0;
			this._y = 0;
		}

		static int ntohs(byte[] buffer, int offset)
		{
			return (buffer[offset] << 8) | buffer[offset + 1];
		}

		static int ntohl(byte[] buffer, int offset)
		{
			return (buffer[offset] << 24) | (buffer[offset + 1] << 16)
			       | (buffer[offset + 2] << 8) | (buffer[offset + 3]) << 0;
		}

		public bool EOF {
			// Decoding stops once offset reaches the last byte, or when fewer bits remain than the
			// smallest symbol needs.
			get { return (offset > buffer.Length - 2) || BitsRemaining < MIN_BITS_PER_SYMBOL; }
		}

		private int BitsRemaining {
			// With a 16-byte buffer, offset 12 and 3 bits left, this gives (16-12-1)*8+3 = 27.
			get { return offset >= buffer.Length ? 0 : (buffer.Length - offset - 1) * BITS_PER_BYTE + bitsLeft; }
		}

		private bool ReadBit()
		{
			byte localOffset;
			var result = (buffer[offset] >> (localOffset = --bitsLeft));
			if (localOffset == 0)
			{
				bitsLeft = BITS_PER_BYTE;
				++offset;
			}
			return (result & 1) != 0;
		}

		private static byte BitsLeftToMask(byte bitsLeft)
		{
			unchecked { return (byte)((1 << bitsLeft) - 1); }
		}

		private int _ReadInt_Partial(byte size)
		{
			if (size == 0) return 0;
			byte localOffset; int result;
			// With bitsLeft 8 and size 6, this shifts right by 2 and masks with 0x3F; consuming
			// the last bit of a byte moves to the next byte.
			result = (byte)(buffer[offset] >> (localOffset = bitsLeft -= size))
				& BitsLeftToMask(size);
			if (localOffset == 0)
			{
				bitsLeft = BITS_PER_BYTE;
				++offset;
			}
			return result;
		}

		private int ReadInt(byte size)
		{
			// For 10 bits with 3 left, this takes the low 3 bits of the current byte, shifts them
			// left by 7 and adds the top 7 bits of the next byte.
			if (bitsLeft >= size) return _ReadInt_Partial(size);
			int result = 0;
			if (bitsLeft < BITS_PER_BYTE)
			{
				size -= this.bitsLeft;
				byte mask = BitsLeftToMask(this.bitsLeft);
				result = buffer[offset] & mask;
				bitsLeft = BITS_PER_BYTE;
				offset++;
			}
			while (size >= BITS_PER_BYTE)
			{
				result <<= BITS_PER_BYTE;
				result |= buffer[offset++];
				size -= BITS_PER_BYTE;
			}
			if (size > 0)
			{
				result <<= size;
				result |= _ReadInt_Partial(size);
			}
			return result;
		}

		public HypercomSigCapPoint ReadPoint()
		{
			if (ReadBit())
			{
				// Too few bits for an absolute move ends the stream: offset jumps to the end and
				// the last position comes back as a move.
				if (BitsRemaining < MOVE_X_SIZE_BITS + MOVE_Y_SIZE_BITS)
				{
					offset = buffer.Length;
					bitsLeft = BITS_PER_BYTE;
					return new HypercomSigCapPoint(true, _x, _y);
				}
				_x = ReadInt(MOVE_X_SIZE_BITS);
				_y = ReadInt(MOVE_Y_SIZE_BITS);
				return new HypercomSigCapPoint(true, _x, _y);
			} else {
				_x += Decode6BitSigned(ReadInt(DRAW_X_SIZE_BITS));
				_y += Decode6BitSigned(ReadInt(DRAW_Y_SIZE_BITS));
				return new HypercomSigCapPoint(false, _x, _y);
			}
		}

	}

	internal static class GarlerixSigDataParser
	{
		public static ISigCapData ParseSigCapData(string sigData)
		{
			if (string.IsNullOrEmpty(sigData)) return null;

			var buffer = Convert.FromBase64String(sigData);
			var decoder = new HypercomExtSigDecoder(buffer);

			// With no drawn points the minima stay at 32767, but the shift loop then meets only
			// pen-up entries and changes nothing.
			short x_min = 32767;
			short y_min = 32767;

			var points = new List<SigCapPoint>();

			// RawData is in the HYPERCOM format
			while(!decoder.EOF)
			{
				var pt = decoder.ReadPoint();
				if (pt.MoveOnly) { 
					points.Add(SigCapPoint.PenUp);
				} else {
					if (pt.X < x_min) x_min = pt.X;
					if (pt.Y < y_min) y_min = pt.Y;
					points.Add(new SigCapPoint(pt.X, pt.Y));
				}
			}

			var final_sigdata = points.ToArray();

			if (x_min != 0 || y_min != 0) {
				for (int i=0; i < final_sigdata.Length; ++i) {
					if (!final_sigdata[i].IsPenUp)
					{
						final_sigdata[i] = new SigCapPoint(
							(short)(final_sigdata[i].X - x_min),
							(short)(final_sigdata[i].Y - y_min));
					}
				}
			}

			return new MsrLib.SigCap.SimpleSigCapData(final_sigdata);
		}
	}





}
