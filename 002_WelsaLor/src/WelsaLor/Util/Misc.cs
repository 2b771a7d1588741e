/*
 * Reads a gzip-compressed tar archive fully into memory. The stream is decompressed and walked in
 * 512-byte blocks: a header, then the file's data blocks, and so on until a header starting with a
 * zero byte. Only the name and size fields are read from each header, so every header becomes an
 * entry whatever its type. Each entry carries its bytes and a CRC-32 over exactly its declared
 * size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WelsaLor.Util
{
	public class TgzEntry
	{
		public string Filename;
		public long Size;
		public int Crc32;
		public byte[] Data;

		/// <summary>
		/// Lower-case hex padded to 8 digits; for example, 255 becomes "000000ff".
		/// </summary>
		public string Crc32Hex { get { return Crc32.ToString("x8"); } }
	}

	public static class TgzScanner
	{
		const int TarBlockSize = 512;

		class TarFileHeader
		{
			public string Name;
			public long Size;
			public int FullBlocksLeft;
			public int LastBlockSize;
		}

		/// <summary>
		/// Stops at the first NUL or at the field length, whichever comes first.
		/// </summary>
		static string ReadTarString(byte[] buffer, int field_offset, int field_length)
		{
			int i;
			for (i = 0; i < field_length; i++)
			{
				if (buffer[field_offset + i] == 0)
					break;
			}

			return Encoding.ASCII.GetString(buffer, field_offset, i);
		}

		static string ReadFileName(byte[] buffer)
		{
			return ReadTarString(buffer, 0, 100);
		}

		static long ReadFileLength(byte[] buffer)
		{
			long length = 0L;
			// A set high bit marks a binary size, and bytes 125 to 135 are read big-endian.
			// Otherwise the field is octal ASCII read up to a NUL or space. For example,
			// "00000001750" gives 1000. Only the low 3 bits of each character are used.
			if (buffer[124] >= 0x80)
			{
				for (int i = 1; i < 12; i++)
				{
					length <<= 8;
					length += buffer[124 + i];
				}
			}
			else
			{
				for (int i = 0; i < 12; i++)
				{
					byte c = buffer[124 + i];
					if (c == '\0' || c == 0x20)
						break;

					length <<= 3;
					length += c & 0x07;
				}
			}

			return length;
		}

		static int ReadBlock(Stream s, byte[] buffer)
		{
			// A GZipStream may return fewer bytes than asked for, so reads repeat until the block is
			// full; only the stream ending first is treated as an error here.
			int r = 0;
			while (r < TarBlockSize)
			{
				int n = s.Read(buffer, r, TarBlockSize - r);
				if (n <= 0)
					break;
				r += n;
			}
			if (r != TarBlockSize)
			{
				throw new InvalidOperationException("Error: short read (" + r + ") while reading file header");
			}

			return r;
		}

		static TarFileHeader ReadFileHeader(Stream s, byte[] buffer)
		{
			ReadBlock(s, buffer);
			// An all-zero name byte marks the end of the archive. Only this one trailer block is
			// consumed.
			if (buffer[0] == '\0')
				return null;

			TarFileHeader tfh = new TarFileHeader
			{
				Name = ReadFileName(buffer),
				Size = ReadFileLength(buffer),
			};
			// For example, a size of 1300 gives 2 full blocks and a last block of 276 bytes.
			tfh.FullBlocksLeft = (int)(tfh.Size / TarBlockSize);
			tfh.LastBlockSize = (int)(tfh.Size % TarBlockSize);

			return tfh;
		}

		static int ReadFileContents(Stream s, byte[] buffer, TarFileHeader tfh)
		{
			// Returns 512 for each full block, then the last block's real size once (still reading
			// the whole padded block), then 0.
			if (tfh.FullBlocksLeft > 0)
			{
				tfh.FullBlocksLeft--;
				return ReadBlock(s, buffer);
			}

			int last_size = tfh.LastBlockSize;
			if (last_size > 0)
			{
				ReadBlock(s, buffer);
				tfh.LastBlockSize = 0;
			}

			return last_size;
		}

		static Stream OpenTgzStream(Stream s)
		{
			return new GZipStream(s, CompressionMode.Decompress);
		}

		public static TgzEntry[] ReadTgz(Stream s)
		{
			byte[] buffer = new byte[TarBlockSize];
			List<TgzEntry> contents = new List<TgzEntry>();

			using (Stream gz = OpenTgzStream(s))
			{
				if (gz == null)
				{
					return null;
				}

				TarFileHeader tfh;
				while ((tfh = ReadFileHeader(gz, buffer)) != null)
				{
					TgzEntry te = new TgzEntry();
					te.Filename = tfh.Name;
					te.Size = tfh.Size;

					int last_block_size = tfh.LastBlockSize;

					int crc32 = 0;
					int r;
					List<byte> filedata = new List<byte>();
					while ((r = ReadFileContents(gz, buffer, tfh)) > 0)
					{
						// The CRC covers only r bytes, so padding in the last block is excluded.
						crc32 = PubDomCrc32.UpdateCrc32(crc32, buffer, 0, r);

						if (r == TarBlockSize)
						{
							filedata.AddRange(buffer);
						}
						else
						{
							// Copies only the real bytes of the last block and drops its padding.
							byte[] lastBlock = new byte[last_block_size];
							System.Array.Copy(buffer, lastBlock, last_block_size);
							filedata.AddRange(lastBlock);
						}
					}

					te.Crc32 = crc32;
					te.Data = filedata.ToArray();

					contents.Add(te);
				}
			}

			return contents.ToArray();
		}
	}

}
