using System;
using System.Globalization;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Reads the fields of a fixed-width record one after another. Text fields are padded with
    /// blanks on the right, numbers with zeros on the left, and amounts carry two implied decimal
    /// places ("000001250" is 12.50). A record that ends early reads as blanks.
    /// </summary>
    public class CobolMessageReader
    {
        private readonly string _text;
        private int _position;

        public CobolMessageReader(string text)
        {
            _text = text ?? string.Empty;
        }

        public int Position
        {
            get { return _position; }
        }

        public bool AtEnd
        {
            get { return _position >= _text.Length; }
        }

        private string ReadRaw(CobolField field)
        {
            string raw;
            if(_position >= _text.Length)
                raw = string.Empty;
            else if(_position + field.Width > _text.Length)
                raw = _text.Substring(_position);
            else
                raw = _text.Substring(_position, field.Width);
            _position += field.Width;
            return raw.PadRight(field.Width);
        }

        private static Exception Invalid(CobolField field, string raw)
        {
            return new FormatException("Invalid value '" + raw + "' for field " + field.Name);
        }

        /// <summary>
        /// The text with its trailing blanks removed; a blank field gives null.
        /// </summary>
        public string ReadString(CobolField field)
        {
            string value = ReadRaw(field).TrimEnd(' ');
            return value.Length == 0 ? null : value;
        }

        public char ReadChar(CobolField field)
        {
            return ReadRaw(field)[0];
        }

        public int ReadInteger(CobolField field)
        {
            string raw = ReadRaw(field);
            int value;
            if(!int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw Invalid(field, raw);
            return value;
        }

        /// <summary>
        /// A required amount; a blank field throws.
        /// </summary>
        public decimal ReadDecimal(CobolField field)
        {
            string raw = ReadRaw(field);
            decimal? value = ParseAmount(raw);
            if(value == null)
                throw Invalid(field, raw);
            return value.Value;
        }

        /// <summary>
        /// An optional amount; a blank field gives null.
        /// </summary>
        public decimal? ReadOptDecimal(CobolField field)
        {
            string raw = ReadRaw(field);
            if(raw.Trim().Length == 0)
                return null;
            decimal? value = ParseAmount(raw);
            if(value == null)
                throw Invalid(field, raw);
            return value;
        }

        private static decimal? ParseAmount(string raw)
        {
            long cents;
            if(!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out cents))
                return null;
            return cents / 100m;
        }

        /// <summary>
        /// Hexadecimal digits, such as the 8 characters of an options code.
        /// </summary>
        public int ReadHex(CobolField field)
        {
            string raw = ReadRaw(field);
            uint value;
            if(!uint.TryParse(raw.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                throw Invalid(field, raw);
            return unchecked((int)value);
        }

        public T ReadEnum<T>(CobolField field, EnumCodec<T> codec)
            where T : struct
        {
            string raw = ReadRaw(field);
            T value;
            if(!codec.TryDecode(raw.TrimEnd(' '), out value))
                throw Invalid(field, raw);
            return value;
        }
    }
}
