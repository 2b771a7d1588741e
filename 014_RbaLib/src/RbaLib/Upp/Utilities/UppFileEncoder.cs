using System;

using RbaLib.Upp.Messages;

namespace RbaLib.Upp.Utilities
{
    /// <summary>
    /// Feeds the bytes of a file into "62." file write blocks. In the 8-bit format a byte below 0x20
    /// or 0xFF travels as two bytes, 0xFF followed by the byte plus 0x20 (0xFF itself stays 0xFF),
    /// so no control byte reaches the link; an escape pair is never split between two blocks.
    /// </summary>
    internal class UppFileEncoder
    {
        /// <summary>Largest "62." message the device takes, header included.</summary>
        private const int MaxMessageSize = 4093;

        private const byte EscapeByte = 255;
        private const byte EscapeOffset = 32;

        private readonly byte[] _contents;

        /// <summary>The file bytes consumed so far.</summary>
        public int Offset { get; private set; }

        /// <summary>The length of the file.</summary>
        public int Length
        {
            get { return _contents.Length; }
        }

        public FileWriteRequest.EncodingFormat EncodingFormat { get; }

        /// <summary>The most data bytes one block carries after the request header.</summary>
        public int MaxBlockSize
        {
            get { return MaxMessageSize - FileWriteRequest.HeaderSize; }
        }

        public UppFileEncoder(byte[] contents, FileWriteRequest.EncodingFormat encodingFormat)
        {
            if (contents == null)
                throw new ArgumentNullException("contents");
            if (encodingFormat != FileWriteRequest.EncodingFormat.EightBit)
                throw new ArgumentException("Only the 8-bit file encoding is supported", "encodingFormat");

            _contents = contents;
            EncodingFormat = encodingFormat;
        }

        /// <summary>
        /// Encodes the next file bytes into <paramref name="buffer"/> from <paramref name="index"/>
        /// to its end and returns the number of bytes written.
        /// </summary>
        public int FillArray(byte[] buffer, int index)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            int pos = index;
            while (pos < buffer.Length && Offset < _contents.Length)
            {
                byte b = _contents[Offset];
                if (b < EscapeOffset || b == EscapeByte)
                {
                    if (pos + 1 >= buffer.Length)
                        break;
                    buffer[pos++] = EscapeByte;
                    buffer[pos++] = b == EscapeByte ? EscapeByte : (byte)(b + EscapeOffset);
                }
                else
                {
                    buffer[pos++] = b;
                }
                Offset++;
            }
            return pos - index;
        }
    }
}
