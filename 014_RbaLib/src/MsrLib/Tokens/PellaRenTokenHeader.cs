using System;

namespace MsrLib.Tokens
{
    /// <summary>
    /// The header block of a payment token stored on a key card: one byte of token type, the
    /// two-byte ISV identifier and the two-byte length of the token that follows the header
    /// block, both big-endian; the rest of the 16-byte block is reserved.
    /// </summary>
    internal sealed class PellaRenTokenHeader
    {
        /// <summary>Size of the header block.</summary>
        public const int HeaderSize = 16;

        /// <summary>The token type, as a two-digit hex code.</summary>
        public string TokenType { get; }

        /// <summary>The identifier of the software vendor that wrote the token, as four hex digits.</summary>
        public string IsvIdentifier { get; }

        /// <summary>The length in bytes of the token after the header.</summary>
        public uint Length { get; }

        private PellaRenTokenHeader(byte tokenType, ushort isvIdentifier, ushort length)
        {
            TokenType = tokenType.ToString("X2");
            IsvIdentifier = isvIdentifier.ToString("X4");
            Length = length;
        }

        /// <summary>
        /// Reads a header block; false when <paramref name="data"/> is shorter than a block or
        /// names no token type or no length.
        /// </summary>
        public static bool TryParseHeader(byte[] data, out PellaRenTokenHeader header)
        {
            header = null;
            if (data == null || data.Length < HeaderSize)
                return false;

            byte tokenType = data[0];
            ushort isvIdentifier = (ushort)((data[1] << 8) | data[2]);
            ushort length = (ushort)((data[3] << 8) | data[4]);
            if (tokenType == 0 || length == 0)
                return false;

            header = new PellaRenTokenHeader(tokenType, isvIdentifier, length);
            return true;
        }
    }
}
