/*
 * Computes checksums as hex strings, either MD5 or CRC-32, from a byte array or a stream. The
 * GetHash overloads choose by HashType and use CRC-32 for any value other than Md5. The nested
 * Crc32 class builds a 256-entry lookup table per instance and folds bytes through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MsrLib;

namespace RbaLib.Utilities
{
    internal static class Hash
    {
        public static string GetHash(byte[] file, HashType type)
        {
            switch (type)
            {
                case HashType.Md5:
                    return GetMd5(file);
                // Default shares the CRC-32 branch, so unrecognised HashType values still return a
                // CRC-32.
                default:
                case HashType.Crc32:
                    return GetCrc32(file);
            }
        }

        public static string GetHash(Stream file, HashType type)
        {
            switch (type)
            {
                case HashType.Md5:
                    return GetMd5(file);
                default:
                case HashType.Crc32:
                    return GetCrc32(file);
            }
        }

        public static byte[] GetMd5Bytes(byte[] file)
        {
            using (var cryptoService = MD5.Create())
            {
                return cryptoService.ComputeHash(file, 0, file.Length);
            }
        }

        private static string GetMd5(byte[] file)
        {
            using (var cryptoService = MD5.Create())
            {
                var hash = cryptoService.ComputeHash(file, 0, file.Length);
                return HexUtil.HexFromBytes(hash);
            }
        }

        private static string GetMd5(Stream file)
        {
            using (var cryptoService = MD5.Create())
            {
                // The stream is hashed from its current position to its end.
                var hash = cryptoService.ComputeHash(file);
                return HexUtil.HexFromBytes(hash);
            }
        }

        private static string GetCrc32(byte[] file)
        {
            var crc32 = new Crc32();
            var hash = crc32.Get(file);
            // "X" drops leading zeros, so PadLeft restores eight digits; for example 0xABCD gives
            // "0000ABCD".
            return hash.ToString("X").PadLeft(8, '0');
        }

        private static string GetCrc32(Stream file)
        {
            var crc32 = new Crc32();
            var fileIn = file;

            // The stream is read one byte at a time into memory from its current position before
            // hashing.
            List<byte> fileBytes = new List<byte>();
            bool done = false;
            while (!done)
            {
                int result = fileIn.ReadByte();
                if (result == -1)
                {
                    done = true;
                }
                else
                    fileBytes.Add((byte)result);
            }

            var hash = crc32.Get(fileBytes);
            return hash.ToString("X").PadLeft(8, '0');
        }

        private class Crc32
        {
            /// <summary>
            /// This is the reflected CRC-32 polynomial used to build the table.
            /// </summary>
            private const uint s_generator = 0xEDB88320;
            private readonly uint[] m_checksumTable;

            public Crc32()
            {
                // Entry i is byte i after eight shift steps, with the polynomial XORed in whenever
                // the low bit is set.
                m_checksumTable = Enumerable.Range(0, 256).Select(i =>
                {
                    var tableEntry = (uint)i;
                    for (var j = 0; j < 8; ++j)
                    {
                        tableEntry = ((tableEntry & 1) != 0)
                            ? (s_generator ^ (tableEntry >> 1))
                            : (tableEntry >> 1);
                    }
                    return tableEntry;
                }).ToArray();
            }

            public uint Get<T>(IEnumerable<T> byteStream)
            {
                try
                {
                    // The register starts as all ones and is inverted at the end, and each byte
                    // indexes the table with the register's low byte. The ASCII input "123456789"
                    // yields CBF43926.
                    return ~byteStream.Aggregate(
                        0xFFFFFFFF,
                        (checksumRegister, currentByte)
                            => (m_checksumTable[(checksumRegister & 0xFF) ^ Convert.ToByte(currentByte)] ^
                                (checksumRegister >> 8)));
                }
                catch (FormatException e)
                {
                    // Items that Convert.ToByte cannot convert, such as an int of 300, are
                    // rethrown with one common message.
                    throw new Exception("Could not read the stream out as bytes.", e);
                }
                catch (InvalidCastException e)
                {
                    throw new Exception("Could not read the stream out as bytes.", e);
                }
                catch (OverflowException e)
                {
                    throw new Exception("Could not read the stream out as bytes.", e);
                }
            }
        }
    }
}
