using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Globalization;

namespace MsrLib
{
    /// <summary>
    /// Description of an individual EMV chip datum.
    /// </summary>
    [Serializable]
    public sealed class ChipDataElement : IFormattable
    {
        readonly int _tagId;
        readonly byte[] _value;
        string _stringValue;

        /// <summary>
        /// Gets the BER-TLV tag ID.  (Expressed as an integer in the range [0, 0xFFFFFF].)
        /// </summary>
        public int TagId { get { return _tagId; } }

        /// <summary>
        /// Gets the BER-TLV Value associated with the tag.
        /// </summary>
        public byte[] Value { get { return _value; ; } }

        static void ValidateTagId(int tagId)
        {
            // Tag IDs hold up to three bytes; zero and negative values are rejected.
            if (tagId <= 0 || tagId > 0xFFFFFF)
                throw new ArgumentException("Invalid tagId", "tagId");
        }


        /// <summary>
        /// Used for text and empty-BCD elements; the ASCII bytes become the value and the source
        /// string is cached.
        /// </summary>
        ChipDataElement(int tagId, string text)
        {
            _tagId = tagId;
            _stringValue = text;
            _value = System.Text.Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Creates a new ChipDataElement from this one but with the specified TagId.
        /// </summary>
        /// <param name="newTagId">new tag id to apply</param>
        /// <returns>clone of this element with the new tag id</returns>
        public ChipDataElement CloneWithNewTagId(int newTagId)
        {
            // The cached string is carried over so StringValue does not need a tag lookup on the
            // clone.
            return new ChipDataElement(newTagId, _value) { _stringValue = _stringValue };
        }


        ///<summary>Creates a text element from a given ASCII string.</summary>
        ///<param name='tagId'>EMV tag identifier.  Can be expressed as an integer in the range [0, 0xFFFFFF].</param>
        ///<param name='text'>ASCII string to use as data value.</param>
        public static ChipDataElement CreateText(int tagId, string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            ValidateTagId(tagId);
            return new ChipDataElement(tagId, text);
        }


        static int GetNybble(char ch)
        {
            // The range runs to '?', so ':' to '?' map to 10 through 15 like hex letters.
            if (ch >= '0' && ch <= '?') return ch - '0';
            if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
            if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Creates a ChipDataElement containing Binary-Coded Decimal content according to the
        /// contents of the provided string. 
        /// </summary>
        /// <param name="tagId">Tag ID of the element to create.</param>
        /// <param name="text">
        /// String to use to generate the BCD content.  Two characters from this string are
        /// packed into each output byte.  The string may not contain characters other than
        /// decimal digits.  If the string contains an odd number of digits, a leading zero
        /// will be prepended to it to form an even number of nybbles.
        /// </param>
        /// <returns>The created ChipDataElement</returns>
        public static ChipDataElement CreateBcd(int tagId, string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            ValidateTagId(tagId);
            if (text.Length == 0)
                return new ChipDataElement(tagId, text);
            if ((text.Length % 2) != 0)
                text = '0' + text;
            byte[] result = new byte[text.Length / 2];
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                int c = GetNybble(text[i]);
                // A -1 in the high nybble becomes negative after the shift; a -1 in the low nybble
                // turns the OR result into -1, so either bad character fails the check.
                c = (c << 4) | GetNybble(text[i + 1]);
                if (c < 0)
                    throw new ArgumentException("Invalid characters in string", "text");
                result[i / 2] = (byte)c;
            }
            // The cached string is the padded form, so StringValue returns "0123" for an input of
            // "123".
            return new ChipDataElement(tagId, result) { _stringValue = text };
        }

        /// <summary>
        /// Creates a ChipDataElement containing Binary-Coded Decimal content according to the
        /// specified integer value, truncated to a specified number of digits.
        /// 
        /// If odd number of digits is specified, it is rounded up to the next even number; 
        /// e.g. if you pass digits == 5, the output is encoded as a 6-digit BCD.
        /// </summary>
        /// <param name="tagId">Tag ID of the element to create.</param>
        /// <param name="value">
        /// The value to encoded into the output (may not be negative).  If the value is too
        /// large to fit in the given number of digits, an InvalidOperationException is thrown.
        /// </param>
        /// <param name="digits">The number of decimal digits to be reserved for the output.</param>
        /// <returns>The created ChipDataElement</returns>
        public static ChipDataElement CreateBcd(int tagId, int value, int digits)
        {
            if ((digits % 2) != 0)
                ++digits;
            ValidateTagId(tagId);
            byte[] result = new byte[digits / 2];
            // Digits are filled from the right, two per byte; example: value 1234 with 6 digits
            // gives 00 12 34.
            for (int i = result.Length - 1; i >= 0 && value > 0; --i)
            {
                int lo = value % 10; value /= 10;
                int hi = value % 10; value /= 10;
                result[i] = (byte)((hi << 4) | lo);
            }
            // Leftover value means the number had more digits than were reserved.
            if (value != 0)
                throw new InvalidOperationException("CreateBcd(): the value did not fit into the specified number of digits!");
            return new ChipDataElement(tagId, result);
        }

        /// <summary>
        /// Creates a ChipDataElement containing binary data according to the
        /// specified integer value, truncated to a specified number of bytes.
        /// </summary>
        /// <param name="tagId">Tag ID of the element to create.</param>
        /// <param name="value">
        /// The value to encoded into the output (may not be negative).  If the value is too
        /// large to fit in the given number of bytes, an InvalidOperationException is thrown.
        /// </param>
        /// <param name="size">The number of bytes in the output.</param>
        /// <returns>The created ChipDataElement</returns>
        public static ChipDataElement CreateBin(int tagId, int value, int size)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value", value, "Value may not be negative");
            if (size < 0)
                throw new ArgumentOutOfRangeException("size", size, "Size may not be negative");
            ValidateTagId(tagId);
            byte[] result = new byte[size];
            // Big-endian fill from the last byte; example: value 258 with size 3 gives 00 01 02.
            for (int i = result.Length - 1; i >= 0 && value > 0; value >>= 8, --i)
                result[i] = (byte)(value & 0xFF);
            if (value != 0)
                throw new InvalidOperationException("CreateBin(): the value did not fit into the specified number of bytes!");
            return new ChipDataElement(tagId, result);
        }

        /// <summary>
        /// Creates a ChipDataElement containing binary data according to the
        /// specified unsigned integer value, truncated to a specified number of bytes.
        /// </summary>
        /// <param name="tagId">Tag ID of the element to create.</param>
        /// <param name="value">
        /// The value to encoded into the output.  If the value is too
        /// large to fit in the given number of bytes, an InvalidOperationException is thrown.
        /// </param>
        /// <param name="size">The number of bytes in the output.</param>
        /// <returns>The created ChipDataElement</returns>
        public static ChipDataElement CreateBin(int tagId, uint value, int size)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size", size, "Size may not be negative");
            ValidateTagId(tagId);
            byte[] result = new byte[size];
            for (int i = result.Length - 1; i >= 0 && value > 0; value >>= 8, --i)
                result[i] = (byte)(value & 0xFF);
            if (value != 0)
                throw new InvalidOperationException("CreateBin(): the value did not fit into the specified number of bytes!");
            return new ChipDataElement(tagId, result);
        }


        /// <summary>
        /// Creates a ChipDataElement containing binary data represented by the provided
        /// hexadecimal string.
        /// 
        /// The provided string may contain any number of whitespace characters.
        /// </summary>
        /// <param name="tagId">Tag ID of the element to create.</param>
        /// <param name="text">A hexadecimal string representing the desired binary data.</param>
        /// <returns>The created ChipDataElement</returns>
        public static ChipDataElement CreateFromHexString(int tagId, string text)
        {
            if (text == null)
                throw new ArgumentNullException("src");
            ValidateTagId(tagId);
            return new ChipDataElement(tagId, HexUtil.HexToBytes(text));
        }


        /// <summary>
        /// Creates a ChipDataElement from a tag ID and value.
        /// 
        /// You generally won't call this; ChipDataElements are normally
        /// obtained by deserializing data using ChipDataParser.
        /// </summary>
        public ChipDataElement(uint tagId, byte[] value)
        {
            // Values above int.MaxValue would turn negative when cast to int.
            if (tagId > 0x7FFFFFFF)    // because callers may have cast from negative value
                throw new ArgumentException("tagId"); // magic values are bad!
            if (value == null)
                throw new ArgumentNullException("value");
            ValidateTagId((int)tagId);
            _tagId = (int)tagId;
            _value = value;
        }

        public ChipDataElement(int tagId, byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            ValidateTagId(tagId);
            _tagId = tagId;
            _value = value;
        }


        public ChipDataElement(int tagId, ArraySegment<Byte> value)
        {
            ValidateTagId(tagId);
            _tagId = tagId;
            // The segment is copied, so later changes to the source buffer do not reach this
            // element.
            byte[] temp = new byte[value.Count];
            if (value.Count > 0)
                Array.Copy(value.Array, value.Offset, temp, 0, value.Count);
            _value = temp;
        }

        static string FormatTagId(int tagId)
        {
            string format;
            // Width follows tag size: 2, 4 or 6 hex digits; example: tag 0x9F02 prints "9F02".
            if ((tagId) <= 0xFF)
                format = "X2";
            else if ((tagId) <= 0xFFFF)
                format = "X4";
            else
                format = "X6";
            return tagId.ToString(format, CultureInfo.InvariantCulture);
        }

        internal string TagIdString { get { return FormatTagId(_tagId); } }

        bool LooksLikeText
        {
            get
            {
                byte[] value = _value;
                if (value == null)
                    return false;
                for (int i = 0; i < value.Length; ++i)
                {
                    // Only printable ASCII from 0x20 to 0x7E counts as text.
                    if (value[i] < 0x20 || value[i] >= 0x7F)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Retrieves CHip TAG information for the tag.
        /// </summary>
        public ChipTagInfo GetTagInfo(bool synth)
        {
            return ChipTags.GetTagInfo(this.TagId, synth);
        }


        /// <summary>
        /// Retrieves a printable text value that includes both this
        /// element's parsed value and select raw bytes, as appropriate.
        /// </summary>
        public string PrintableValue
        {
            get { return GetTagInfo(true).GetPrintableValue(this); }
        }


        /// <summary>
        /// Attempts to translate the value of this datum to text.  This process
        /// will fail for some tag IDs, where there is no known translation to a
        /// text string; in this case, an exception will be thrown.
        /// </summary>
        /// <exception cref="NotSupportedException">Unknown datum, or a tag which has no known text-format translation.</exception>
        public string StringValue
        {
            get
            {
                // The first successful conversion is cached; later calls skip the tag lookup.
                if (_stringValue != null)
                    return _stringValue;
                ChipTagInfo tagInfo = GetTagInfo(false);
                if (tagInfo == null || tagInfo.Formatter == null)
                    throw new NotSupportedException("Do not know how to convert tag ID " + TagIdString + " value to text!");
                return _stringValue = tagInfo.Formatter.GetStringValue(this);
            }
        }

        /// <summary>
        /// This override returns a pseudo-informative string describing the
        /// tag index and the tag name; but you should never rely upon these
        /// strings being precisely a certain value, as they may change arbitrarily.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])")]
        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// Implements IFormattable.ToString(), presenting the object in a
        /// human-readable format which may be shown to a user.  You should not
        /// attempt to deserialize or otherwise interpret the string returned from
        /// this method as it may be subject to arbitrary changes.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])")]
        public string ToString(string format, IFormatProvider prov)
        {
            ChipTagInfo ti = GetTagInfo(true);

            StringBuilder rv = new StringBuilder();
            rv.Append(FormatTagId(ti.TagId));
            rv.Append(' ');
            rv.Append(ti.TagName).Append(" = ").Append(ti.GetPrintableValue(this));
            return rv.ToString();
        }

        static void WriteTlvTag(Stream s, int tag)
        {
            byte[] buf = new byte[4];
            int ndx = buf.Length;
            // Only significant bytes are written, most significant first; example: 0x9F02 writes
            // 9F 02.
            while (ndx > 0 && tag > 0)
            {
                --ndx;
                buf[ndx] = (byte)(tag & 0xFF);
                tag >>= 8;
            }
            s.Write(buf, ndx, buf.Length - ndx);
        }


        static void WriteTlvLength(Stream s, int length)
        {
            // Lengths up to 0x7E use one byte; 0x7F and above use the long form, with a count byte
            // 0x80|n followed by n bytes.
            if (length < 0x7F)
            {
                s.WriteByte((byte)length);
                return;
            }
            WriteLongFormLength(s, length);
        }

        static void WriteLongFormLength(Stream s, int length)
        {
            WriteLongFormLengthByte(s, length, 0);
        }

        static void WriteLongFormLengthByte(Stream s, int length, int bytecount)
        {
            // The recursion writes the count byte first, then the length bytes high to low;
            // example: 300 writes 82 01 2C.
            if (length > 0xFF)
            {
                WriteLongFormLengthByte(s, length >> 8, bytecount + 1);
            }
            else
            {
                s.WriteByte((byte)(0x80 | (bytecount + 1)));
            }
            s.WriteByte((byte)(length & 0xFF));
        }


        /// <summary>
        /// Serializes the object to a byte-stream. Use ChipDataParser.Deserialize() for
        /// deserializing into an object from a bytestream.
        /// </summary>
        public void SerializeTo(Stream s)
        {
            WriteTlvTag(s, _tagId);
            WriteTlvLength(s, _value.Length);
            s.Write(_value, 0, _value.Length);
        }

        /// <summary>
        /// Serializes the object to a byte-stream. Use Deserialize() for the reverse
        /// operation.
        /// </summary>
        public byte[] SerializeTLV()
        {
            MemoryStream s = new MemoryStream();
            this.SerializeTo(s);
            return s.ToArray();
        }

        /// <summary>
        /// Reads a BER-TLV tag ID from the stream. The stream is advanced past the
        /// bytes used by the parsing process.
        /// </summary>
        static int ReadTagId(Stream s)
        {
            int ch = s.ReadByte();
            // A low 5-bit value of 0x1F marks a multi-byte tag; later bytes follow while bit 0x80
            // of the last byte read is set.
            if ((ch & 0x1F) == 0x1F)
            {
                do
                {
                    int next = s.ReadByte();
                    // End of stream inside a tag gives 0xFFFF instead of throwing.
                    if (next < 0)
                        return 0xFFFF;
                    ch = (ch << 8) | next;
                }
                while ((ch & 0x80) != 0);
            }
            return ch;
        }

        static int ReadTlvLength(Stream s)
        {
            int lenHi = s.ReadByte();
            if (lenHi < 0)
                throw new EndOfStreamException();
            if (lenHi < 0x00000080)
            {
                return lenHi;
            }
            int extents = lenHi & 0x0000007F;
            // More than four length bytes would not fit in an int.
            if (extents > 4)
                throw new InvalidDataException("Invalid TLV length encoding");
            long length = 0;
            while (extents-- > 0)
            {
                int next = s.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException();
                length = (length << 8) | (uint)next;
            }
            if (length > int.MaxValue)
                throw new InvalidDataException("Invalid TLV length");
            return (int)length;
        }


        /// <summary>
        /// Deserializes a ChipDataElement from a byte-stream. 
        /// </summary>
        /// <param name="s">Byte stream.</param>
        /// <returns>the deserialized data element</returns>
        public static ChipDataElement DeserializeFrom(Stream s)
        {
            int tagId = ReadTagId(s);
            int length = ReadTlvLength(s);
            // For seekable streams, a length beyond the remaining data is rejected before the
            // allocation.
            if (s.CanSeek && length > s.Length - s.Position)
                throw new InvalidDataException("TLV length exceeds the available data");
            byte[] value = new byte[length];
            // Read is repeated until the value is full; a stream that ends early raises an error.
            int total = 0;
            while (total < value.Length)
            {
                int n = s.Read(value, total, value.Length - total);
                if (n <= 0)
                    throw new EndOfStreamException();
                total += n;
            }
            return new ChipDataElement(tagId, value);
        }

        ///<summary>Parses out the item data as a BCD integer value.</summary>
        ///<remarks>Requires that calling code knows that the parsed value is a
        /// numeric value, BCD-encoded.</remarks>
        public int GetBcdValue()
        {
            return GetTagInfo(true).GetBcdValue(this);
        }

        ///<summary>Parses out the item data as a binary integer value.</summary>
        ///<remarks>Requires that calling code knows that the parsed value is a
        ///binary numeric value.  Currently C# only provides for signed integer
        ///values, so this function works in those terms using a 4-byte integer,
        ///and will fail if presented with a value larger than a signed 4-byte
        ///integerr value.</remarks>
        /// <exception cref="NotSupportedException">tag does not provide a known translation to a number</exception>
        public int GetBinValue()
        {
            return GetTagInfo(true).GetBinValue(this);
        }

        ///<summary>Parses out the item data as a binary integer value, divided by 10^exponent.</summary>
        ///<remarks>Requires that calling code knows that the parsed value is a
        ///binary numeric value.  Currently C# only provides for signed integer
        ///values, so this function works in those terms using a 4-byte integer,
        ///and will fail if presented with a value larger than a signed 4-byte
        ///integerr value.</remarks>
        /// <exception cref="NotSupportedException">tag does not provide a known translation to a number</exception>
        public decimal GetBinValue(int exponent)
        {
            return GetTagInfo(true).GetBinValue(this, exponent);
        }
    }
}
