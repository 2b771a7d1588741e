using System;
using System.Text;

namespace RbaLib
{
    /// <summary>
    /// Helpers for logging terminal messages: control characters go by their ASCII names
    /// (NUL..US), other non-printable bytes as hex, each inside brackets.
    /// </summary>
    internal static class RbaUtil
    {
        private static readonly string[] ControlNames =
        {
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
            "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US",
        };

        /// <summary>
        /// The ASCII name of a control character (below 32); other bytes as two hex digits.
        /// </summary>
        public static string GetControlName(byte c)
        {
            return c < ControlNames.Length ? ControlNames[c] : c.ToString("X2");
        }

        /// <summary>
        /// The control character with the given ASCII name (case-insensitive), or -1 for no such name.
        /// </summary>
        public static int GetControlChar(string name)
        {
            for (int i = 0; i < ControlNames.Length; ++i)
                if (string.Equals(ControlNames[i], name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// A message for the log, formatted only when it is written.
        /// </summary>
        public sealed class PrintableString
        {
            private readonly byte[] _data;
            private readonly int _offset;
            private readonly int _count;

            public PrintableString(byte[] data)
                : this(data, 0, data.Length)
            {
            }

            public PrintableString(byte[] data, int offset, int count)
            {
                _data = data;
                _offset = offset;
                _count = count;
            }

            public override string ToString()
            {
                return CreatePrintableString(_data, _offset, _count, true);
            }

            /// <summary>
            /// Printable ASCII stays as it is; other bytes are bracketed, control characters by name
            /// when <paramref name="controlNames"/> is set, else as hex.
            /// </summary>
            public static string CreatePrintableString(byte[] data, int offset, int count, bool controlNames)
            {
                var sb = new StringBuilder(count);
                for (int i = offset; i < offset + count; ++i)
                {
                    byte b = data[i];
                    if (b >= 0x20 && b < 0x7F)
                        sb.Append((char)b);
                    else if (controlNames && b < 0x20)
                        sb.Append('[').Append(ControlNames[b]).Append(']');
                    else
                        sb.Append('[').Append(b.ToString("X2")).Append(']');
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Like <see cref="PrintableString"/>, for callers that only need the formatted text.
        /// </summary>
        public static class PrintableString2
        {
            public static string CreatePrintableString(byte[] data, int offset, int count, bool controlNames = false)
            {
                return PrintableString.CreatePrintableString(data, offset, count, controlNames);
            }
        }
    }
}
