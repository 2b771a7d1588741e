/*
 * Parses a slash-separated voucher string into card data and an expiry date, and exposes them as
 * properties, including a track-style swipe string. Callers go through the static Parse, and any
 * malformed input throws InvalidAirlineVoucher.
 */
using System;

namespace OperaServiceLibrary
{
    public class InvalidAirlineVoucher : Exception
    {
        public InvalidAirlineVoucher(string message) : base(message)
        {
        }
    }

    class AirlineVoucherData
    {
        private AirlineVoucherData(string voucherData)
        {
            // Only the first two fields are used and any further fields are ignored, so
            // "M1MC4111/1225/x" is accepted.
            var fields = voucherData.Split(SEPARATOR);
            if (fields.Length < 2)
                throw new InvalidAirlineVoucher("Invalid number of fields");
            SetCardData(fields[0]);
            SetExpDate(fields[1]);
        }

        /// <summary>
        /// With card "4111" and stored expiry "2512", this yields ";4111=2512?".
        /// </summary>
        public string SwipeData => ";" + _cardData + "=" + _expDate + "?";

        public string CardNumber => _cardData;

        public string ExpDate => _expDate;

        public string EntryMode => "swiped";

        private void SetExpDate(string expDate)
        {
            if (expDate.Length < 4)
                throw new InvalidAirlineVoucher("Invalid expdate in voucher");
            // Swaps the first two character pairs and drops anything after them, so "1225" becomes
            // "2512".
            _expDate = expDate.Substring(2, 2) + expDate.Substring(0, 2);
        }

        private void SetCardData(string rawCardData)
        {
            // The prefix must be followed by at least one character, and only the part after the
            // prefix is stored.
            if (rawCardData.StartsWith(AIRLINE_PREFIX) && rawCardData.Length >= AIRLINE_PREFIX.Length + 1)
            {
                _cardData = rawCardData.Substring(AIRLINE_PREFIX.Length);
                return;
            }
            throw new InvalidAirlineVoucher("Invalid card data in voucher");
        }

        public static AirlineVoucherData Parse(string voucherData)
        {
            return new AirlineVoucherData(voucherData);
        }

        private const char SEPARATOR = '/';
        private const string AIRLINE_PREFIX = "M1MC";
        private string _cardData;
        private string _expDate;
    }
}
