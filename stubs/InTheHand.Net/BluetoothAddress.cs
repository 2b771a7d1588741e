// Stands in for 32feet.NET (InTheHand.Net): a Bluetooth device address.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        private BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>
        /// Twelve hex digits, bare or with ':' or '-' between the bytes.
        /// </summary>
        public static BluetoothAddress Parse(string s)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            string hex = s.Replace(":", "").Replace("-", "");
            ulong value;
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Not a Bluetooth address: " + s);
            return new BluetoothAddress(value);
        }

        /// <summary>
        /// "N": twelve hex digits; "C": bytes separated by ':'.
        /// </summary>
        public string ToString(string format)
        {
            string hex = _value.ToString("X12", CultureInfo.InvariantCulture);
            if (format != "C")
                return hex;
            var parts = new string[6];
            for (int i = 0; i < 6; ++i)
                parts[i] = hex.Substring(i * 2, 2);
            return string.Join(":", parts);
        }

        public override string ToString()
        {
            return ToString("N");
        }
    }
}
