using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#pragma warning disable 1591

namespace OperaServiceLibrary.ChasePay 
{
    /// <summary>
    /// A helper class that provides a static method for efficiently acquiring powers of 10.
    /// This avoids doing conversions to and from the Decimal data type.
    /// </summary>
    public static class PowersOf10
    {
        // Lookup table of powers of 10.
        private static readonly decimal[] ExponentDivisors 
            = { 1, 10, 100, 1000};

        /// <summary>
        /// Retrieves ten raised to the exponent exponent.
        /// </summary>
        /// <returns>10^n</returns>
        public static decimal Get(int exponent)
        {
            // Exponents 0 to 3 come from the table. All others, including negatives, go through
            // Math.Pow on double and are then converted, which throws OverflowException above 28
            // because decimal cannot hold 1e29.
            if (exponent >= 0 && exponent < ExponentDivisors.Length)
            {
                return ExponentDivisors[exponent];
            }
            else
            {
                return (decimal)Math.Pow(10, exponent);
            }
        }
    }

    /// <summary>
    /// A byte array combined with extra information (a TagId) indicating how the
    /// data is encoded. This item is immutable.
    /// </summary>
    [Serializable]
    public sealed class ChipDataElement : IFormattable
    {
        private readonly ushort _tagId;
        private readonly byte[] _value;
        private string _stringValue;

        /// <summary>
        /// Gets the tag identifier.
        /// </summary>
        /// <seealso cref="ChipDataElement.IsInteracTag"/>
        public int TagId
        {
            get
            {
                return this._tagId;
            }
        }

        /// <summary>
        /// Gets the raw encoded value of this item.
        /// <seealso cref="ChipDataElement.PrintableValue"/>, <seealso cref="ChipDataElement.StringValue"/>
        /// </summary>
        public byte[] Value
        {
            get
            {
                return this._value;
            }
        }

        private static void ValidateTagId(int tagId)
        {
            // Tag IDs must be 1 to 0xFFFF so the ushort casts in the constructors never truncate.
            // Zero is rejected.
            if (tagId <= 0 || tagId > 0xFFFF)
            {
                throw new ArgumentException("Invalid tagId", "tagId");
            }
        }

        private ChipDataElement(int tagId, string text)
        {
            this._tagId = (ushort)tagId;
            this._stringValue = text;
            // ASCII encoding replaces characters outside 0 to 127 with '?', so for such text Value
            // differs from the StringValue kept here.
            this._value = System.Text.Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Creates a new ChipDataElement out of a raw text string which will be ASCII encoded.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="text">The text to be encoded.</param>
        /// <returns>A new ChipDataElement object.</returns>
        /// <seealso cref="ChipDataElement.CreateBcd(int, string)"/>
        /// <seealso cref="ChipDataElement.CreateBcd(int, int, int)"/>
        /// <seealso cref="ChipDataElement.CreateBin(int, int, int)"/>
        public static ChipDataElement CreateText(int tagId, string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            ValidateTagId(tagId);

            return new ChipDataElement(tagId, text);
        }

        private static int GetNybble(char ch)
        {
            if (ch >= '0' && ch <= '?')
            {
                return ch - '0';
            }
            if (ch >= 'A' && ch <= 'F')
            {
                return ch - 'A' + 0xA;
            }
            if (ch >= 'a' && ch <= 'f')
            {
                return ch - 'a' + 0xA;
            }
            return -1;
        }

        /// <summary>
        /// Creates a new ChipDataElement out of a string of hexadecimal digits, 
        /// which will be BCD encoded.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="text">The hexadecimal digits to be encoded.</param>
        /// <returns>A new ChipDataElement object.</returns>
        /// <seealso cref="ChipDataElement.CreateText(int, string)"/>
        /// <seealso cref="ChipDataElement.CreateBcd(int, int, int)"/>
        /// <seealso cref="ChipDataElement.CreateBin(int, int, int)"/>
        public static ChipDataElement CreateBcd(int tagId, string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            ValidateTagId(tagId);

            // An empty string yields an empty value through the text constructor.
            if (text.Length == 0)
            {
                return new ChipDataElement(tagId, text);
            }

            if ((text.Length % 2) != 0)
            {
                // Odd-length input gets a leading zero so each byte holds two digits. For example,
                // "123" is stored as 01 23 and StringValue returns "0123".
                text = "0" + text;
            }

            byte[] data = new byte[text.Length / 2];
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                int nyb = GetNybble(text[i]);
                nyb = (nyb << 4) | GetNybble(text[i + 1]);
                // GetNybble returns -1 for a bad character. A -1 in either position leaves the
                // combined value negative, so this one check covers both digits.
                if (nyb < 0)
                    throw new ArgumentException("Invalid characters in string", "text");

                data[i >> 1] = (byte)nyb;
            }

            return new ChipDataElement(tagId, data) { _stringValue = text };
        }

        /// <summary>
        /// Creates a new ChipDataElement out of an integer, which will be BCD encoded.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="value">The integer to be encoded.</param>
        /// <param name="digits">The number of digits to encode the number with.</param>
        /// <returns>A new ChipDataElement object.</returns>
        /// <seealso cref="ChipDataElement.CreateText(int, string)"/>
        /// <seealso cref="ChipDataElement.CreateBcd(int, string)"/>
        /// <seealso cref="ChipDataElement.CreateBin(int, int, int)"/>
        public static ChipDataElement CreateBcd(int tagId, int value, int digits)
        {
            // An odd digit count is rounded up to whole bytes. Example: 1234 with 3 digits becomes
            // 4 digits, stored as 12 34.
            if ((digits % 2) != 0)
            {
                digits++;
            }

            ValidateTagId(tagId);

            byte[] data = new byte[digits / 2];
            // Fills from the last byte backwards, two decimal digits per byte. Leading bytes stay
            // zero, and a value of 0 gives all-zero bytes.
            for (int i = data.Length - 1; i >= 0 && value > 0; i--)
            {
                int nyb = value % 10;
                value /= 10;

                nyb |= (value % 10) << 4;
                value /= 10;

                data[i] = (byte)nyb;
            }

            // Leftover digits mean the value needs more bytes. A negative value never enters the
            // loop and also throws here.
            if (value != 0)
                throw new InvalidOperationException("CreateBcd(): the value did not fit into the specified number of digits!");

            return new ChipDataElement(tagId, data);
        }

        /// <summary>
        /// Creates a new ChipDataElement out of a integer, which will be encoded in binary.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="value">The integer to be encoded.</param>
        /// <param name="size">The number of bytes to encode the number with.</param>
        /// <returns>A new ChipDataElement object.</returns>
        /// <seealso cref="ChipDataElement.CreateText(int, string)"/>
        /// <seealso cref="ChipDataElement.CreateBcd(int, int, int)"/>
        /// <seealso cref="ChipDataElement.CreateBcd(int, string)"/>
        public static ChipDataElement CreateBin(int tagId, int value, int size)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value", value, "Value may not be negative");
            if (size < 0)
                throw new ArgumentOutOfRangeException("size", size, "Size may not be negative");

            ValidateTagId(tagId);

            byte[] data = new byte[size];
            // Writes big-endian, so 0x1234 with size 3 gives 00 12 34. Anything left after the
            // first byte is filled makes the check below throw.
            for (int i = data.Length - 1; i >= 0 && value > 0; i--, value >>= 8)
            {
                data[i] = (byte)(value & 0xFF);
            }

            if (value != 0)
                throw new InvalidOperationException("CreateBin(): the value did not fit into the specified number of bytes!");

            return new ChipDataElement(tagId, data);
        }

        /// <summary>
        /// Creates a new ChipDataElement out of a byte array.
        /// This <i>does not make a copy of the data being passed in</i>.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="value">The data to be used.</param>
        /// <remarks>Take care when using this constructor. It does not make a copy of the 
        /// data being passed in, to avoid needless copying.</remarks>
        public ChipDataElement(int tagId, byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            ValidateTagId(tagId);

            this._tagId = (ushort)tagId;
            // Stored by reference, so later changes to the caller's array change this element.
            this._value = value;
        }

        /// <summary>
        /// Creates a new ChipDataElement out of a segment of a byte array.
        /// This <i>does make a copy of the data being passed in</i>.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="value">The data to be copied.</param>
        public ChipDataElement(int tagId, ArraySegment<byte> value)
        {
            ValidateTagId(tagId);

            this._tagId = (ushort)tagId;

            byte[] arr = new byte[value.Count];
            // Skipping the copy for a zero count lets a default ArraySegment, whose Array is null,
            // produce an empty value.
            if (value.Count > 0)
            {
                Array.Copy(value.Array, value.Offset, arr, 0, value.Count);
            }

            this._value = arr;
        }

        /// <summary>
        /// True if this tag is an Interac-specific tag.
        /// </summary>
        public bool IsInteracTag
        {
            get
            {
                // Interac tags have high byte 0x10, for example 0x1001. A one-byte tag never
                // matches.
                return (_tagId & 0xFF00) == 0x1000;
            }
        }

        private string TagIdString
        {
            get
            {
                // Tags up to 0x7F print as two hex digits and others as four: 0x5A gives 5A, and
                // 0x9F02 gives 9F02.
                if (_tagId <= 0x7F)
                    return _tagId.ToString("X2");
                else
                    return _tagId.ToString("X4");
            }
        }

        private bool LooksLikeText
        {
            get
            {
                byte[] bytes = this._value;
                if (bytes == null)
                {
                    return false;
                }
                for (int i = 0; i < bytes.Length; i++)
                {
                    byte b = bytes[i];
                    if (b < 0x20 || b >= 0x7F)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Gets the tag information for this tag.
        /// </summary>
        /// <param name="synth">If no information is available on this tag, synthesize some. 
        /// Otherwise, return null. If true, the result is guaranteed to not be null.</param>
        /// <returns>TagInfo.</returns>
        public ChipTagInfo GetTagInfo(bool synth)
        {
            return ChipTags.GetTagInfo(this.TagId, synth);
        }

        /// <summary>
        /// Gets this element's value converted to a string, using its standard format.
        /// </summary>
        public string PrintableValue
        {
            get
            {
                // Passing true synthesizes tag info for unknown tags, so this does not fail for
                // lack of a table entry.
                return GetTagInfo(true).GetPrintableValue(this);
            }
        }

        /// <summary>
        /// Converts this element's value to a text string.
        /// </summary>
        /// <returns>
        /// A printable representation of the value.
        /// </returns>
        public string StringValue
        {
            get
            {
                // Text supplied to CreateText or CreateBcd(string) is returned as given. Otherwise
                // the formatter result is computed once and cached in this field.
                if (this._stringValue != null)
                    return this._stringValue;

                ChipTagInfo ti = GetTagInfo(false);
                // Unlike PrintableValue, this asks for tag info without synthesizing it, so
                // unknown tags throw NotSupportedException.
                if (ti == null || ti.Formatter == null)
                    throw new NotSupportedException("Do not know how to convert tag ID " + TagIdString + " value to text!");

                return this._stringValue = ti.Formatter.GetStringValue(this);
            }
        }

        /// <summary>
        /// Converts this element to printable form with tag ID, name, description, and value.
        /// </summary>
        /// <returns>
        /// A printable representation of the element.
        /// </returns>
        public override string ToString()
        {
            return this.ToString(null, null);
        }

        /// <summary>
        /// Converts this element to printable form with tag ID, name, description, and value.
        /// </summary>
        /// <param name="format">Ignored.</param>
        /// <param name="prov">Ignored.</param>
        /// <returns>
        /// A printable representation of the element.
        /// </returns>
        public string ToString(string format, IFormatProvider prov)
        {
            ChipTagInfo ti = GetTagInfo(true);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Tags below 256 print with two hex digits and others with four.
            sb.Append(ti.TagId.ToString((ti.TagId < 256) ? "X2" : "X4", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(' ');

            sb.Append(ti.TagName).Append(" = ").Append(ti.GetPrintableValue(this));

            return sb.ToString();
        }

        private static void WriteTlvLength(Stream s, int length)
        {
            // Lengths up to 126 use a single byte. 127 and above use the long form, so 127 is
            // written 81 7F and 200 is written 81 C8.
            if (length < 127)
            {
                s.WriteByte((byte)length);
                return;
            }

            // Indicate the length with a varying amount of bytes
            WriteLongFormLength(s, length);
        }

        private static void WriteLongFormLength(Stream s, int length)
        {
            WriteLongFormLengthByte(s, length, 0);
        }

        /// <summary>
        /// Recurses on the higher bytes first, so the count byte and the most significant byte come
        /// out before the lower ones. Example: 300 (0x012C) recurses once with 0x01 and writes 82
        /// 01, then writes 2C on the way back.
        /// </summary>
        private static void WriteLongFormLengthByte(Stream s, int length, int bytecount)
        {
            if (length > 255)
                WriteLongFormLengthByte(s, length >> 8, bytecount + 1);
            else
                s.WriteByte((byte)(128 | bytecount + 1));

            // *sort of* do a binary write of all bytes
            s.WriteByte((byte)(length & 255));
        }

        internal void SerializeTo(Stream s)
        {
            // Tags up to 0xFF are written as one byte and larger ones as two bytes, high byte
            // first.
            if (_tagId <= 0xFF)
            {
                s.WriteByte((byte)(_tagId));
            }
            else
            {
                s.WriteByte((byte)(_tagId >> 8));
                s.WriteByte((byte)(_tagId & 0xFF));
            }

            WriteTlvLength(s, this._value.Length);
            s.Write(this._value, 0, this._value.Length);
        }

        private static int ReadTagId(Stream s)
        {
            int ch = s.ReadByte();
            if (ch < 0)
                throw new InvalidDataException("Unexpected end of TLV data");
            // When the low five bits are all set, a second tag byte follows. Only two bytes are
            // ever read, so the ID fits a ushort. Example: 9F 02 gives 0x9F02, and 5A gives 0x5A.
            if ((ch & 0x1F) == 0x1F)
            {
                int next = s.ReadByte();
                if (next < 0)
                    throw new InvalidDataException("Unexpected end of TLV data");
                ch = (ch << 8) | next;
            }
            return (ushort)ch;
        }

        /// <summary>
        /// Reads a BER-style length. A byte below 128 is the length itself. Otherwise its low seven
        /// bits count the big-endian length bytes that follow, at most four. Example: 82 01 2C
        /// gives 0x012C = 300, and 80 alone gives 0.
        /// </summary>
        private static int ReadTlvLength(Stream s)
        {
            int ch = s.ReadByte();
            if (ch < 0)
                throw new InvalidDataException("Unexpected end of TLV data");
            if (ch < 128)
                return ch;

            int count = ch & ~128;
            if (count > 4)
                throw new InvalidDataException("Invalid TLV length");
            ch = 0;
            while (count-- > 0)
            {
                int next = s.ReadByte();
                if (next < 0)
                    throw new InvalidDataException("Unexpected end of TLV data");
                ch = (ch << 8) | next;
            }

            // Four length bytes with the top bit set shift into a negative int, and
            // DeserializeFrom rejects that.
            return ch;
        }

        internal static ChipDataElement DeserializeFrom(Stream s)
        {
            int tag = ReadTagId(s);
            int length = ReadTlvLength(s);
            // The length is checked against the bytes left in the stream before allocating. A
            // corrupt length therefore throws instead of allocating a huge buffer or reading past
            // the end.
            if (length < 0 || length > s.Length - s.Position)
                throw new InvalidDataException("Invalid TLV length");
            byte[] data = new byte[length];
            s.Read(data, 0, data.Length);

            // A tag byte of 00 reaches here as tag 0. The constructor rejects it with
            // ArgumentException rather than InvalidDataException.
            return new ChipDataElement(tag, data);
        }

        /// <summary>
        /// Converts this element's value to a number and returns the number.
        /// </summary>
        /// <exception cref="NotSupportedException">If this number is not of numerical type.</exception>
        /// <seealso cref="ChipDataElement.GetBinValue(int)"/>
        public int GetBcdValue()
        {
            return GetTagInfo(true).GetBcdValue(this);
        }

        /// <summary>
        /// Converts this element's value to a binary number and returns the number.
        /// </summary>
        /// <exception cref="NotSupportedException">If this number is not of numerical type.</exception>
        /// <seealso cref="ChipDataElement.GetBinValue(int)"/>
        public int GetBinValue()
        {
            return GetTagInfo(true).GetBinValue(this);
        }

        /// <summary>
        /// Converts this element's value to a number and returns the number.
        /// </summary>
        /// <param name="exponent">The position of the decimal point.</param>
        /// <returns>The number.</returns>
        /// <exception cref="NotSupportedException">If this number is not of numerical type.</exception>
        /// <seealso cref="ChipDataElement.GetBinValue()"/>
        public int GetBinValue(int exponent)
        {
            return GetTagInfo(true).GetBinValue(this);
        }
    }

     /// <summary>
     /// A helper class for managing device/IC card chip data objects.
     /// </summary>
     [Serializable]
     public sealed class ChipData : ICollection<ChipDataElement>
     {
        private ChipDataElement[] _elements;

        /// <summary>
        /// Serializes this ChipData packet to a byte array.
        /// The data will not be human-readable.
        /// </summary>
        /// <returns>A byte array representing this object; the two-byte length prefix
        /// will have been prefixed to this array, so it can be immediately transmitted if wished.</returns>
        /// <seealso cref="ChipData(byte[], bool)"/>
        public byte[] Serialize()
        {
            return this.Serialize(null);
        }

        internal byte[] Serialize(Predicate<ChipDataElement> includeFilter)
        {
            MemoryStream s = new MemoryStream();

            // These are two placeholder bytes for the big-endian length, filled in once the body
            // size is known.
            s.WriteByte(0);
            s.WriteByte(0);

            foreach (var e in this._elements)
            {
                if (includeFilter == null || includeFilter(e))
                {
                    e.SerializeTo(s);
                }
            }

            byte[] data = s.ToArray();
            int len = data.Length - 2;
            // Returns null, not a bare prefix, when nothing was written. That happens for an empty
            // collection or a filter that excluded every element.
            if (len == 0)
                return null;

            // Set the length of the object
            data[0] = (byte)((len >> 8) & 0xFF);
            // The prefix counts only the body, not its own two bytes. Example: a 300-byte body
            // gives 01 2C.
            data[1] = (byte)(len & 0xFF);
            return data;
        }

        /// <summary>
        /// Serializes this ChipData packet to a byte array.
        /// The data will not be human-readable.
        /// </summary>
        /// <returns>A byte array representing this object; withough the two-byte length prefix
        /// to this array.</returns>
        /// <seealso cref="ChipData(byte[], bool)"/>
        public byte[] SerializeTLV()
        {
            // Unlike Serialize, an empty collection yields an empty array rather than null, and no
            // filter is applied.
            MemoryStream s = new MemoryStream();

            foreach (var e in this._elements)
            {
                e.SerializeTo(s);
            }

            return s.ToArray();
        }

        /// <summary>
        /// Creates a new, empty ChipData.
        /// </summary>
        public ChipData()
        {
            this._elements = new ChipDataElement[0];
        }

        /// <summary>
        /// Creates a new ChipData out of a list of TLV elements.
        /// </summary>
        /// <param name="elements">A list of TLV elements.</param>
        public ChipData(IEnumerable<ChipDataElement> elements)
        {
            // An array argument is kept by reference, so later changes by the caller show through
            // here. Any other sequence is copied. A null argument fails in the List constructor
            // with ArgumentNullException.
            if (elements is ChipDataElement[])
            {
                // *promise* not to alter `elements' after calling this API
                this._elements = (ChipDataElement[])elements;
            }
            else
            {
                this._elements = new List<ChipDataElement>(elements).ToArray();
            }
        }

        /// <summary>
        /// Initializes a new ChipData instance out of raw data obtained from
        /// the device.
        /// </summary>
        /// <param name="serializedData">The raw data.</param>
        public ChipData(byte[] serializedData) :this(serializedData, true)
        {
        }

        /// <summary>
        /// Initializes a new ChipData instance out of raw data obtained from
        /// the device.
        /// </summary>
        /// <param name="serializedData">The raw data.</param>
        /// <param name="hasLengthPrefix">true if the data included the length-indicating prefix byte</param>
        public ChipData(byte[] serializedData, bool hasLengthPrefix)
        {
            MemoryStream s = new MemoryStream(serializedData, false);
            // The prefix bytes are skipped, not checked, and parsing runs to the end of the array.
            // Any malformed element throws, and no partial collection is returned.
            if (hasLengthPrefix)
            {
                s.ReadByte();
                s.ReadByte();
            }

            List<ChipDataElement> elements = new List<ChipDataElement>();
            while (s.Position < s.Length)
            {
                elements.Add(ChipDataElement.DeserializeFrom(s));
            }


            this._elements = elements.ToArray();
        }

         /// <summary>
         /// This backs the explicit ICollection mutators, so Add, Clear and Remove through the
         /// interface always throw NotSupportedException.
         /// </summary>
         private void ReadOnly()
         {
             throw new NotSupportedException("This collection is read-only.");
         }

        void ICollection<ChipDataElement>.Add(ChipDataElement item)
        {
            ReadOnly();
        }

         void ICollection<ChipDataElement>.Clear()
         {
             ReadOnly();
         }

         /// <summary>
         /// Determines if this <see cref="ChipData"/> contains the specified 
         /// <see cref="ChipDataElement"/>.
         /// </summary>
         /// <param name="item">The element to test for containment.</param>
         /// <returns>true if the element is contained here, false otherwise.</returns>
         public bool Contains(ChipDataElement item)
         {
             // ChipDataElement does not override Equals, so this matches only the same instance,
             // not an element with an equal tag and equal bytes.
             return Array.IndexOf(this._elements, item) >= 0;
         }

         /// <summary>
         /// Copies the elements of this collection to a specified array, 
         /// starting at the specified index.
         /// </summary>
         /// <param name="array">The array to copy to.</param>
         /// <param name="arrayIndex">The index at which to start in the array.</param>
         public void CopyTo(ChipDataElement[] array, int arrayIndex)
         {
            this._elements.CopyTo(array, arrayIndex);
         }

         /// <summary>
         /// Gets the number of elements in this ChipData.
         /// </summary>
         public int Count
         {
             get
             {
                 return this._elements.Length;
             }
         }

        bool ICollection<ChipDataElement>.IsReadOnly
        {
            get
            {
                return true;
            }
        }

        bool ICollection<ChipDataElement>.Remove(ChipDataElement item)
        {
            ReadOnly();
            return false;
        }

        /// <summary>
        /// Gets an enumerator going through the collection.
        /// </summary>
        /// <returns>An enumerator going through the collection.</returns>
        public IEnumerator<ChipDataElement> GetEnumerator() 
        {
            return ((IEnumerable<ChipDataElement>)this._elements).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        /// <summary>
        /// Gets the value of a Chip Tag/Data by its tag identifier.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns>The value if found. Otherwise, null.</returns>
        public ChipDataElement FindByTagId(int tagId)
        {
            // When tag IDs are duplicated, the first match in stored order wins.
            foreach (var cdv in this._elements)
            {
                if (cdv.TagId == tagId)
                    return cdv;
            }
            return null;
        }

        /// <summary>
        /// Gets the raw value of a Chip Tag/Data by its tag identifier.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns>The value if found. Otherwise, null.</returns>
        public byte[] GetRawValue(int tagId)
        {
            var cdv = this.FindByTagId(tagId);
            if (cdv == null)
                return null;
            return cdv.Value;
        }

        /// <summary>
        /// Gets the printable value of the tag.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns>The printable value if found. Otherwise null.</returns>
        public string GetPrintableValue(int tagId)
        {
            var cdv = this.FindByTagId(tagId);
            if (cdv == null)
                return null;
            return cdv.PrintableValue;
        }

        /// <summary>
        /// Gets the printable value of the tag, using its direct serialized
        /// string representation.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns>The printable value if found. Otherwise null.</returns>
        public string GetStringValue(int tagId)
        {
            var cdv = this.FindByTagId(tagId);
            if (cdv == null)
                return null;
            return cdv.StringValue;
        }

        /// <summary>
        /// Gets the numeric value the tag.
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <returns>The numeric value if found. Otherwise null.</returns>
        public int? GetNumericValue(int tagId)
        {
            var cdv = this.FindByTagId(tagId);
            if (cdv == null)
                return null;
            return cdv.GetTagInfo(true).GetNumericValue(cdv);
        }

        /// <summary>
        /// Gets the numeric value the tag (assuming an implied decimal
        /// place in the number).
        /// </summary>
        /// <param name="tagId">The tag identifier.</param>
        /// <param name="exponent">The exponent (placement of the decimal point,
        ///  counting from the right).</param>
        /// <returns>The numeric value if found. Otherwise null.</returns>
        public decimal? GetNumericValue(int tagId, int exponent)
        {
            var cdv = this.FindByTagId(tagId);
            if (cdv == null)
                return null;
            return cdv.GetTagInfo(true).GetNumericValue(cdv, exponent);
        }

        /// <summary>
        /// Finds a Tag/Data value by identifier.
        /// </summary>
        /// <param name="tagId">Identifier of the tag/data.</param>
        /// <returns>The tag if found. Otherwise null.</returns>
        public ChipDataElement this[int tagId]
        {
            get
            {
                return FindByTagId(tagId);
            }
        }
#pragma warning restore 1591
    }
}
