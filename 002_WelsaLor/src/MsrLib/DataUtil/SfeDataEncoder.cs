using System;
using System.IO;
using System.Text;

namespace MsrLib.DataUtil
{
    /// <summary>
    /// Builds the plaintext of a secure-form-entry (SFE) block and hands it to a caller's cipher.
    /// Layout: format id (2 bytes, big endian), then the items in the order they were written
    /// (timestamp, fields), then a CRC-32 of everything before it (4 bytes, big endian), so the
    /// receiver can detect a damaged block after decrypting.
    /// Item: tag (1 byte: 'T' timestamp, 'N' numeric field, 'B' byte-array field), field id
    /// (2 bytes), length (2 bytes), data. Numeric data is the digits as ASCII.
    /// The plaintext is wiped when the encoder is disposed or the ciphertext is made.
    /// </summary>
    public sealed class SfeDataEncoder : IDisposable
    {
        private MemoryStream _plain;

        public SfeDataEncoder(int formatId)
        {
            _plain = new MemoryStream();
            WriteUInt16(formatId);
        }

        /// <summary>
        /// Writes the current UTC time as yyyyMMddHHmmss.
        /// </summary>
        public void WriteTimestamp()
        {
            WriteItem((byte)'T', 0, Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyyyMMddHHmmss")));
        }

        public void AddNumeric(int fieldId, string digits)
        {
            AddNumeric(fieldId, Encoding.ASCII.GetBytes(digits ?? ""));
        }

        public void AddNumeric(int fieldId, byte[] digits)
        {
            foreach (var b in digits)
            {
                if (b < (byte)'0' || b > (byte)'9')
                    throw new ArgumentException("Numeric SFE field holds a non-digit", nameof(digits));
            }
            WriteItem((byte)'N', fieldId, digits);
        }

        public void AddByteArray(int fieldId, byte[] data)
        {
            WriteItem((byte)'B', fieldId, data);
        }

        /// <summary>
        /// Appends the CRC, passes the plaintext to <paramref name="encrypt"/> and returns its
        /// result. The plaintext is wiped afterwards.
        /// </summary>
        public byte[] GetCiphertext(Func<byte[], byte[]> encrypt)
        {
            if (_plain == null)
                throw new ObjectDisposedException(nameof(SfeDataEncoder));
            var body = _plain.ToArray();
            var crc = Crc32(body);
            var plaintext = new byte[body.Length + 4];
            Buffer.BlockCopy(body, 0, plaintext, 0, body.Length);
            plaintext[body.Length] = (byte)(crc >> 24);
            plaintext[body.Length + 1] = (byte)(crc >> 16);
            plaintext[body.Length + 2] = (byte)(crc >> 8);
            plaintext[body.Length + 3] = (byte)crc;
            try
            {
                return encrypt(plaintext);
            }
            finally
            {
                Array.Clear(body, 0, body.Length);
                Array.Clear(plaintext, 0, plaintext.Length);
                Dispose();
            }
        }

        public void Dispose()
        {
            if (_plain == null)
                return;
            var buf = _plain.GetBuffer();
            Array.Clear(buf, 0, buf.Length);
            _plain.Dispose();
            _plain = null;
        }

        private void WriteItem(byte tag, int fieldId, byte[] data)
        {
            if (_plain == null)
                throw new ObjectDisposedException(nameof(SfeDataEncoder));
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length > ushort.MaxValue)
                throw new ArgumentException("SFE field is too long", nameof(data));
            _plain.WriteByte(tag);
            WriteUInt16(fieldId);
            WriteUInt16(data.Length);
            _plain.Write(data, 0, data.Length);
        }

        private void WriteUInt16(int value)
        {
            _plain.WriteByte((byte)(value >> 8));
            _plain.WriteByte((byte)value);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }
}
