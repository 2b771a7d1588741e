using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MsrLib;
using RamLib.Compatability;

namespace RamLib
{
    /// <summary>
    /// Byte, hex and EMV tag helpers shared by the RAM driver and the Roam driver. Hex strings carry
    /// two digits a byte and no separators ("9F02"); two-byte and four-byte numbers are written high
    /// byte first.
    /// </summary>
    public static class RamUtil
    {
        private const byte DLE = 0x07;

        /// <summary>
        /// One entry of a data object list: the tag, the length asked for, how the reader fills
        /// it, and the first firmware that knows it (null for every firmware).
        /// </summary>
        public class TagData
        {
            public enum TagFormat
            {
                Fixed,
                Variable,
                NullPadded,
                FFilledIfMissing,
                ZeroFilledIfMissing,
                SpecialHandling
            }

            public readonly uint Tag;
            public readonly int Length;
            public readonly TagFormat Format;
            private readonly RamVersion _minimumVersion;

            public TagData(int tag, int length) : this(tag, length, TagFormat.Fixed, null)
            {
            }

            public TagData(int tag, int length, TagFormat format) : this(tag, length, format, null)
            {
            }

            internal TagData(int tag, int length, RamVersion minimumVersion) : this(tag, length, TagFormat.Fixed, minimumVersion)
            {
            }

            internal TagData(int tag, int length, TagFormat format, RamVersion minimumVersion)
            {
                Tag = (uint)tag;
                Length = length;
                Format = format;
                _minimumVersion = minimumVersion;
            }

            public bool IsSupported(Version version)
            {
                return _minimumVersion == null || _minimumVersion.CompareTo(version) <= 0;
            }
        }

        /// <summary>
        /// Byte dumps for logs: raw strings are hex, printable strings keep printable ASCII and
        /// show every other byte as hex in brackets.
        /// </summary>
        public static class PrintableString
        {
            public static string CreateRawString(byte[] data)
            {
                return data == null ? null : CreateRawString(data, 0, data.Length);
            }

            public static string CreateRawString(byte[] data, int offset, int count)
            {
                return "[" + BitConverter.ToString(data, offset, count).Replace("-", " ") + "]";
            }

            public static string CreateRawStringNoBrackets(byte[] data)
            {
                return BitConverter.ToString(data).Replace("-", "");
            }

            public static string CreatePrintableString(byte[] data)
            {
                var sb = new StringBuilder(data.Length);
                foreach (byte b in data)
                {
                    if (b >= 0x20 && b < 0x7F)
                        sb.Append((char)b);
                    else
                        sb.AppendFormat("[{0:X2}]", b);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the value of the tag from the first source that holds it, or null. Sources are
        /// searched in the order given and null sources are skipped.
        /// </summary>
        public static string FindRbaTagData(string tag, Dictionary<string, string>[] sources)
        {
            foreach (var source in sources)
            {
                if (source != null && source.TryGetValue(tag, out string value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Reads a decimal amount such as a floor limit; null when the key is absent or the text
        /// is not a number.
        /// </summary>
        public static uint? GetUintIfKeyExists(string key, Dictionary<string, string> tags)
        {
            if (tags != null && tags.TryGetValue(key, out string value) && uint.TryParse(value, out uint result))
                return result;
            return null;
        }

        /// <summary>
        /// Masks track 2 for display: the PAN keeps its first 6 and last 4 digits, then come the
        /// separator and the expiry date. The clear track is used when present, else the encrypted
        /// one, whose PAN ends and expiry stay in the clear. Null when neither holds a separator.
        /// </summary>
        public static string GetMaskedTrack2(string encryptedTrack2, SecretString clearTrack2)
        {
            string track = clearTrack2 != null ? clearTrack2.ToNativeString() : encryptedTrack2;
            if (string.IsNullOrEmpty(track))
                return null;
            track = track.TrimStart(';');
            int separator = track.IndexOf('=');
            if (separator < 0)
                return null;
            string pan = track.Substring(0, separator);
            if (pan.Length > 10)
                pan = pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
            return pan + track.Substring(separator, Math.Min(5, track.Length - separator));
        }

        /// <summary>
        /// Converts a hex string ("9F02", optionally "0x9F02") to bytes; null gives null.
        /// </summary>
        public static byte[] StringToByteArray(this string hex)
        {
            if (hex == null)
                return null;
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            if (hex.Length % 2 != 0)
                hex = "0" + hex;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }

        public static byte GetHighByte(this int value)
        {
            return (byte)(value >> 8);
        }

        public static byte GetLowByte(this int value)
        {
            return (byte)value;
        }

        /// <summary>
        /// The four bytes of the value, high byte first; null gives four zero bytes.
        /// </summary>
        public static byte[] GetUintBytes(this uint? value)
        {
            uint v = value ?? 0;
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// Adds the tag with the hex value as its bytes; a null or empty value adds nothing.
        /// </summary>
        public static void AddDataTag(this List<ChipDataElement> tags, int tag, string hex)
        {
            if (!string.IsNullOrEmpty(hex))
                tags.Add(new ChipDataElement(tag, hex.StringToByteArray()));
        }

        /// <summary>
        /// Adds the tag with its bytes in reverse order (a little-endian value from a big-endian
        /// hex string); a null or empty value adds nothing.
        /// </summary>
        public static void AddReversedDataTag(this List<ChipDataElement> tags, int tag, string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return;
            byte[] bytes = hex.StringToByteArray();
            Array.Reverse(bytes);
            tags.Add(new ChipDataElement(tag, bytes));
        }

        /// <summary>
        /// Adds a decimal value as a binary number of the given byte length, high byte first; a
        /// null or empty value adds nothing.
        /// </summary>
        public static void AddNumericTag(this List<ChipDataElement> tags, int tag, string number, int length)
        {
            if (!string.IsNullOrEmpty(number))
                tags.Add(ChipDataElement.CreateBin(tag, uint.Parse(number), length));
        }

        /// <summary>
        /// The terminal default for the tag when one is set, else the default given, as BCD digits.
        /// </summary>
        public static ChipDataElement GetBcdTag(ChipData terminalDefaults, int tag, string defaultValue)
        {
            return terminalDefaults?.FindByTagId(tag) ?? ChipDataElement.CreateBcd(tag, defaultValue);
        }

        public static ChipDataElement GetBcdTag(ChipData terminalDefaults, int tag, int defaultValue, int digits)
        {
            return terminalDefaults?.FindByTagId(tag) ?? ChipDataElement.CreateBcd(tag, defaultValue, digits);
        }

        public static ChipDataElement GetTextTag(ChipData terminalDefaults, int tag, string defaultValue)
        {
            return terminalDefaults?.FindByTagId(tag) ?? ChipDataElement.CreateText(tag, defaultValue);
        }

        public static ChipDataElement GetBinTag(ChipData terminalDefaults, int tag, int defaultValue, int size)
        {
            return terminalDefaults?.FindByTagId(tag) ?? ChipDataElement.CreateBin(tag, defaultValue, size);
        }

        /// <summary>
        /// Adds one frame byte: the unescaped byte goes into the XOR checksum, and a control byte
        /// (below 0x20) is sent as DLE followed by the byte plus 0x20, as the frame decoder expects.
        /// </summary>
        public static void AddEscapedByte(List<byte> message, int value, ref byte checksum)
        {
            byte b = (byte)value;
            checksum ^= b;
            if (b < 0x20)
            {
                message.Add(DLE);
                message.Add((byte)(b + 0x20));
            }
            else
            {
                message.Add(b);
            }
        }

        /// <summary>
        /// SW1 of an unsolicited EMV progress reply; its SW2 names the step (card inserted, PIN
        /// prompt, ...). Chosen: the value sits outside the status groups of the driver's response
        /// table (90, 63, 82, 8E, 8F, C1, C3, C4, EF, FF).
        /// </summary>
        internal const byte EMV_PROGRESS_SW1 = 0x91;

        /// <summary>
        /// True for an EMV progress reply, which is logged and leaves the command waiting for its
        /// real answer.
        /// </summary>
        internal static bool IsProgressMessage(RamMsrDevice.IRamResponse response)
        {
            return response != null && GetHighByte(response.ResponseCode) == EMV_PROGRESS_SW1;
        }

        public static string CreatePrintableString(this byte[] data)
        {
            return data == null ? null : PrintableString.CreatePrintableString(data);
        }
    }
}
