using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Writes the fields of a fixed-width record in the layout that CobolMessageReader reads. A
    /// value wider than its field throws, except through WriteStringTrunc.
    /// </summary>
    public class CobolMessageWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();

        private void WriteRaw(CobolField field, string value)
        {
            if(value.Length > field.Width)
                throw new ArgumentException("Value '" + value + "' is too wide for field " + field.Name + " (" + field.Width + ")");
            _sb.Append(value.PadRight(field.Width));
        }

        /// <summary>
        /// A null value is written as blanks.
        /// </summary>
        public void WriteString(CobolField field, string value)
        {
            WriteRaw(field, value ?? string.Empty);
        }

        /// <summary>
        /// Like WriteString, but a value that is too wide is cut to the width of the field.
        /// </summary>
        public void WriteStringTrunc(CobolField field, string value)
        {
            value = value ?? string.Empty;
            if(value.Length > field.Width)
                value = value.Substring(0, field.Width);
            WriteRaw(field, value);
        }

        public void WriteChar(CobolField field, char value)
        {
            WriteRaw(field, value.ToString());
        }

        public void WriteInteger(CobolField field, int value)
        {
            if(value < 0)
                throw new ArgumentException("Negative value " + value + " for field " + field.Name);
            WriteRaw(field, value.ToString("D" + field.Width, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// An amount with two implied decimal places, zero-filled; null is written as blanks.
        /// </summary>
        public void WriteDecimal(CobolField field, decimal? value)
        {
            if(value == null)
            {
                WriteRaw(field, string.Empty);
                return;
            }
            if(value.Value < 0)
                throw new ArgumentException("Negative amount " + value + " for field " + field.Name);
            long cents = (long)decimal.Round(value.Value * 100m, 0, MidpointRounding.AwayFromZero);
            WriteRaw(field, cents.ToString("D" + field.Width, CultureInfo.InvariantCulture));
        }

        public void WriteHex(CobolField field, int value)
        {
            WriteRaw(field, unchecked((uint)value).ToString("X" + field.Width, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A member with no wire text is written as blanks.
        /// </summary>
        public void WriteEnum<T>(CobolField field, EnumCodec<T> codec, T value)
            where T : struct
        {
            WriteRaw(field, codec.Encode(value) ?? string.Empty);
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        /// <summary>
        /// The record as ASCII bytes.
        /// </summary>
        public void WriteTo(Stream dest)
        {
            byte[] data = Encoding.ASCII.GetBytes(_sb.ToString());
            dest.Write(data, 0, data.Length);
        }
    }
}
