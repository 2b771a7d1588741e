// Part of the Freeway gateway stand-in: finds the account number and expiry in a request's card,
// tracks or card data block, checks them, and derives the token the stand-in gives for a card.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FreewayGateway
{
    public static class CardData
    {
        private static readonly Regex PanRun = new Regex(@"\d{12,19}");

        /// <summary>The PAN from the account number, else from track 2 ("PAN=YYMM...") or track 1 ("%Bpan^name^YYMM...").</summary>
        public static string FindPan(string accountNumber, string track2, string track1)
        {
            if (!string.IsNullOrEmpty(accountNumber) && accountNumber.Trim().Length > 0 && IsDigits(accountNumber.Trim()))
                return accountNumber.Trim();
            Match m = Regex.Match(track2 ?? "", @"^;?(\d{12,19})[=D]");
            if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(track1 ?? "", @"^%?B(\d{12,19})\^");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The expiry (YYMM) that follows the PAN on track 2 or track 1.</summary>
        public static string FindTrackExpiry(string track2, string track1)
        {
            Match m = Regex.Match(track2 ?? "", @"^;?\d{12,19}[=D](\d{4})");
            if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(track1 ?? "", @"^%?B\d{12,19}\^[^^]*\^(\d{4})");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>A Luhn-valid digit run in free text (used for card data blocks).</summary>
        public static string FindPanIn(string text)
        {
            foreach (Match m in PanRun.Matches(text ?? ""))
                if (LuhnValid(m.Value)) return m.Value;
            return null;
        }

        public static bool LuhnValid(string pan)
        {
            if (string.IsNullOrEmpty(pan) || pan.Length < 12 || pan.Length > 19 || !IsDigits(pan)) return false;
            int sum = 0;
            bool dbl = false;
            for (int i = pan.Length - 1; i >= 0; i--)
            {
                int d = pan[i] - '0';
                if (dbl) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
                dbl = !dbl;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Reads month and year (two or four digits) or a YYMM track expiry. False when neither
        /// gives a valid month.
        /// </summary>
        public static bool TryGetExpiry(string month, string year, string trackYymm, out int expMonth, out int expYear)
        {
            expMonth = expYear = 0;
            if (!string.IsNullOrEmpty(month) && !string.IsNullOrEmpty(year))
            {
                if (!int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out expMonth)
                    || !int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out expYear))
                    return false;
            }
            else if (trackYymm != null && trackYymm.Length == 4)
            {
                expYear = int.Parse(trackYymm.Substring(0, 2), CultureInfo.InvariantCulture);
                expMonth = int.Parse(trackYymm.Substring(2, 2), CultureInfo.InvariantCulture);
            }
            else
                return false;
            if (expYear < 100) expYear += 2000;
            return expMonth >= 1 && expMonth <= 12;
        }

        /// <summary>A card stays valid to the end of its expiry month.</summary>
        public static bool IsExpired(int expMonth, int expYear, DateTime today)
        {
            return new DateTime(expYear, expMonth, 1).AddMonths(1) <= today.Date;
        }

        /// <summary>
        /// The token for a card: sixteen digits, twelve from a hash of the card data and the last four
        /// of the PAN (or of the hash when no PAN is known), so one card always gets one token.
        /// </summary>
        public static string Token(string pan, string cardDataWhenNoPan)
        {
            string source = pan ?? cardDataWhenNoPan ?? "";
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("token:" + source));
            var sb = new StringBuilder("9");
            for (int i = 0; sb.Length < 12; i++)
                sb.Append((char)('0' + hash[i] % 10));
            string last4 = pan != null && pan.Length >= 4 ? pan.Substring(pan.Length - 4) : sb.ToString(8, 4);
            return sb.Append(last4).ToString();
        }

        /// <summary>First six and last four digits, the rest masked.</summary>
        public static string Mask(string pan)
        {
            if (pan == null || pan.Length < 10) return pan;
            return pan.Substring(0, 6) + new string('X', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        public static string Brand(string pan)
        {
            if (string.IsNullOrEmpty(pan)) return null;
            if (pan[0] == '4') return "visa";
            if (pan.StartsWith("34") || pan.StartsWith("37")) return "amex";
            if (pan[0] == '5' || pan.StartsWith("2")) return "mc";
            if (pan.StartsWith("6")) return "discover";
            return "other";
        }

        private static bool IsDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }
    }
}
