/*
 * Stateless helpers for chip-card data: reading track 2 and amounts from chip tags, masking track
 * 2, wildcard matching, appending currency-conversion tags to a transaction's tag list, turning
 * verification result bytes into PIN and signature flags, and small array, string and BCD
 * utilities. None of the methods call each other or share state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace MsrLib
{
    internal static class MsrLibUtil
    {
        /// <summary>
        /// Disposes each non-null element; a null array does nothing.
        /// </summary>
        public static void DisposeArray<T>(T[] x)
            where T: IDisposable
        {
            if (x == null)
                return;
                
            foreach (T item in x)
                if (item != null)
                    item.Dispose();
        }


        public static void ParseChipData(MsrEventFields f, ChipData cd)
        {
            // The exponent from tag 0x5F36, or 2 when it is absent, scales both amounts. Other
            // tags are ignored, and a repeated tag overwrites the earlier value.
            int powerOf10 = cd.GetNumericValue(0x5F36) ?? 2;

            foreach (ChipDataElement tag in cd)
            {
                switch (tag.TagId)
                {
                    case 0x57:
                        f.Track2 = (SecretString) ChipTags.Formats.Decode_cn(tag);
                        break;

                    case 0x9F02:
                        // Example: BCD 1234 with exponent 2 gives 1234 / 100 = 12.34.
                        f.TransactionAmount = (decimal) tag.GetBcdValue() / PowersOf10.Get(powerOf10);
                        break;

                    case 0x9F03:
                        f.CashBackAmount = (decimal) tag.GetBcdValue() / PowersOf10.Get(powerOf10);
                        break;
                }
            }
        }


        /// <summary>
        /// Older overload that handles only track 2 and the transaction amount, and always divides
        /// the amount by 100.
        /// </summary>
        [Obsolete("Start switching to the new data structures")]
        public static void ParseChipData(MsrInputEventFields f,
            IEnumerable<ChipDataElement> cd)
        {
            foreach (ChipDataElement tag in cd)
            {
                switch (tag.TagId)
                {
                    case 0x57:
                        f.Track2 = (SecretString) ChipTags.Formats.Decode_cn(tag);
                        break;

                    case 0x9F02:
                        f.TransactionAmount = (decimal) tag.GetBcdValue() / 100m;
                        break;
                }
            }
        }

        /// <summary>
        /// Equal-length comparison where an 'X' or 'x' in the mask matches any character. Two nulls
        /// match and one null does not. Example: "41XX" matches "4123" but not "412".
        /// </summary>
        public static bool IsMaskMatch(string mask, string str)
        {
            if (mask == str)
                return true;

            if (mask == null || str == null)
                return false;

            if (mask.Length != str.Length)
                return false;

            for (int i = 0; i < mask.Length; ++i)
            {
                if (mask[i] != 'X' && mask[i] != 'x' && mask[i] != str[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the first six characters and four characters on each side of '=' (inclusive), and
        /// zeroes the rest. Every 'M' is stripped first. Example: with '=' at index 16, indexes 0–5
        /// and 12–20 are kept.
        /// </summary>
        public static string GetMaskedTrack2(string encryptedTrack2)
        {
            if (encryptedTrack2 == null)
                return null;

            StringBuilder sb = new StringBuilder();
            encryptedTrack2 = encryptedTrack2.Replace("M", "");

            int separator = encryptedTrack2.IndexOf('=');
            // With no '=', the window lies past the end of the string, so only the first six
            // characters remain.
            if (separator < 0)
                separator = encryptedTrack2.Length + 4;

            for (int i = 0; i < encryptedTrack2.Length; ++i)
            {
                if (i < 6)
                    sb.Append(encryptedTrack2[i]);
                else if (i >= separator - 4 && i <= separator + 4)
                    sb.Append(encryptedTrack2[i]);
                else
                    sb.Append("0");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same masking for a SecretString, but only a leading 'M' is dropped and the window starts
        /// three characters before the separator. With '=' at 16, indexes 13–20 are kept besides
        /// 0–5.
        /// </summary>
        public static string GetMaskedTrack2(SecretString rawTrack2)
        {
            if (rawTrack2 == null)
                return null;

            StringBuilder sb = new StringBuilder();
            if (rawTrack2[0] == 'M')
                rawTrack2 = rawTrack2.Subarray(1, rawTrack2.Length - 1);

            int separator = rawTrack2.IndexOf('=');
            if (separator < 0)
                separator = rawTrack2.Length + 4;

            for (int i = 0; i < rawTrack2.Length; ++i)
            {
                if (i < 6)
                    sb.Append(rawTrack2[i]);
                else if (i > separator - 4 && i <= separator + 4)
                    sb.Append(rawTrack2[i]);
                else
                    sb.Append("0");
            }

            return sb.ToString();
        }

        /// <summary>
        /// A null pattern matches anything. Otherwise each pattern position must equal the card's
        /// character or be 'X'/'x', and card characters beyond the pattern length are ignored.
        /// </summary>
        public static bool SrcMatches(string configSrc, string cardSrc)
        {
            if (configSrc == null)
                return true;

            for (int i = 0; i < configSrc.Length; ++i)
            {
                if (configSrc[i] != 'X' && configSrc[i] != 'x' && configSrc[i] != cardSrc[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Appends conversion-currency tags to lst: the currency code; the exponent, only when it
        /// differs from the terminal's in prevTags; a converted 0x9F1B, unless the amount is zero
        /// or the rate is 1; and optionally 0x9F02. Missing options throw before anything is added.
        /// </summary>
        public static void GetEmvDccParameters(List<ChipDataElement> lst, ChipData prevTags, PaymentOptions opt, bool include9F02)
        {
            if (opt.DccCurrencyCode == null)
                throw new InvalidOperationException("DccCurrencyCode is null");
                
            if (!opt.DccCurrencyScale.HasValue)
                throw new InvalidOperationException("DccCurrencyScale is null");
                
            if (!opt.DccExchangeRate.HasValue)
                throw new InvalidOperationException("DccExchangeRate is null");
                
            string dccCurrencyCode = opt.DccCurrencyCode;
            int dccCurrencyScale = opt.DccCurrencyScale.Value;
            decimal dccExchangeRateInv = opt.DccExchangeRate.Value;

            int terminalCurrencyScale = prevTags.GetNumericValue(0x5F36).Value;
            decimal amount = prevTags.GetNumericValue(0x9F1B, terminalCurrencyScale).Value;
            
            lst.Add(ChipDataElement.CreateBcd(0x5F2A, dccCurrencyCode));
            
            if (dccCurrencyScale != terminalCurrencyScale)
                lst.Add(ChipDataElement.CreateBin(0x5F36, dccCurrencyScale, 1));
                            
            if (amount != 0.00m && dccExchangeRateInv != 1.00m)
            {
                // Example: 50.00 at rate 1.25 and scale 2 rounds to 62.50, and times 100 gives
                // 6250, written as a four-byte binary value.
                int amount2 = (int) (Math.Round(amount * dccExchangeRateInv, dccCurrencyScale) * PowersOf10.Get(dccCurrencyScale));
                lst.Add(ChipDataElement.CreateBin(0x9F1B, amount2, 4));
            }

            if (include9F02)
            {
                // A null amount becomes 0. It is scaled but not rate-converted, so 12.34 at scale
                // 2 gives 1234, truncated by the int cast and written as 12-digit BCD.
                decimal amt = opt.Amount.GetValueOrDefault();

                amt *= PowersOf10.Get(dccCurrencyScale);
                lst.Add(ChipDataElement.CreateBcd(0x9F02, (int) amt, 12));
            }
        }
        
        public static int ClipToRange(int value, int min, int max)
        {
            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }
        
        public static bool ArraysEqual(byte[] a, byte[] b)
        {
            if (a == b)
                return true;
                
            if (a == null || b == null)
                return false;

            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        public static byte[] GetSlice(byte[] buffer, int offset, int count)
        {
            byte[] rv = new byte[count];
            Array.Copy(buffer, offset, rv, 0, count);
            return rv;
        }

        public static string NullIfBlank(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            else
                return s;
        }

        /// <summary>
        /// NumberStyles.None accepts only digits. A sign, whitespace or a value above
        /// Int32.MaxValue makes it return false.
        /// </summary>
        public static bool TryParseDigits(string s, out int result)
        {
            return Int32.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Maps the low six bits of the first byte to PIN and signature flags. Null input, fewer
        /// than three bytes, or an unlisted code yields null.
        /// </summary>
        public static CvmResultsAnalysis? AnalyzeCvmResults(byte[] cvmres)
        {
            if (cvmres == null || cvmres.Length < 3)
                return null;

            int cvmCode = cvmres[0] & 0x3F;

            switch (cvmCode)
            {
                case 1:
                case 2:
                case 4:
                    return new CvmResultsAnalysis(pin: true, sig: false);

                case 31:
                    return new CvmResultsAnalysis(pin: false, sig: false);

                case 3:
                case 5:
                    return new CvmResultsAnalysis(pin: true, sig: true);

                case 30:
                    return new CvmResultsAnalysis(pin: false, sig: true);

                default:
                    return null;
            }
        }
            
        /// <summary>
        /// Writes value as right-aligned ASCII digits, one per byte, zero-padded into length bytes
        /// from offset and filled backwards. Digits that do not fit are dropped: 12345 with length
        /// 3 gives "345".
        /// </summary>
        public static void WriteUnpackedBcd(byte[] buffer, int offset, int value, int length)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value", value, "value must not be negative");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", offset, "offset must not be negative");

            if (buffer.Length - offset < length)
                throw new ArgumentException("Offset and length must refer to a region within the array");

            for (int i = offset + length - 1; i >= offset; i--)
            {
                int rem = value % 10;
                value /= 10;
                buffer[i] = (byte) ('0' + rem);
            }
        }
    }

    internal struct CvmResultsAnalysis
    {
        public readonly bool Pin, SignatureRequired;
        public CvmResultsAnalysis(bool pin, bool sig)
        {
            Pin = pin;
            SignatureRequired = sig;
        }
    }
}
