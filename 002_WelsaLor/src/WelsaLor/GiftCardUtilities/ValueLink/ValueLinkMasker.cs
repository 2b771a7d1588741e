/*
 * Masks ValueLink card data. A full track-2 string (16 digits, '=', 20 digits) takes one path, and
 * manual entry or a bare account number takes the other. The gc.returnUnencryptedPAN setting makes
 * either path return more of the number in clear. Masking is requested only for accepted
 * decisions.
 */
using System;
using System.Text.RegularExpressions;
using MsrLib.Logging;
using Freeway.Clients.SoapWebReference;
using WelsaLor.Utilities;

namespace WelsaLor.GiftCardUtilities.ValueLink {
    public class ValueLinkMasker : IGiftCardMasker {
        static readonly Regex Track2Pattern = new Regex("^\\d{16}=\\d{20}$");
        static readonly Regex Track2PatternManualEntry = new Regex("^\\d{16}=\\d+$");
        /// <summary>
        /// Read once, when the class is first used, so changing the setting needs a restart.
        /// </summary>
        public static readonly bool ReturnUnencryptedPAN = ConfigurationManagerEx.GetBooleanSetting("gc.returnUnencryptedPAN", false);

        public string MaskCardNumber(string unmasked) {
            var m = Track2Pattern.Match(unmasked);
            if (!m.Success) {
                m = Track2PatternManualEntry.Match(unmasked);
                // For manual entry such as "1234567890123456=99" the account is the part before
                // '='; input that matches neither pattern is used whole as the account.
                var account = m.Success ? unmasked.Split('=')[0] : unmasked;
                if (ReturnUnencryptedPAN)
                    return account;
                else
                    return MaskUtil.GetMaskedPan(account, 'X', Math.Min(12, account.Length - 4), 0);
            } else {
                var cadena = unmasked.Substring(0, 16);
                // The 16 digits and '=' take 17 characters, so the 20-digit block runs from 17 to
                // 36; offset 29 and length 8 take its last eight characters.
                var track = unmasked.Substring(29, 8);
                // The result is 16 characters: track characters 0, 2 and 3, card digit 6, card
                // digits 7 to 14, then track characters 4 to 7 or "XXXX".
                string maskedCA = string.Format("{0}{1}{2}{3}{4}{5}", track[0], track[2], track[3], cadena[6], cadena.Substring(7, 8), ReturnUnencryptedPAN ? track.Substring(4, 4) : "XXXX");
                return maskedCA;
            }
        }

        /// <summary>
        /// Only the decision string is read; logger and reply are not used.
        /// </summary>
        public bool ShouldMaskCardNumber(IMsrLogger logger, string decision, ReplyMessage reply) {
            return decision == "ACCEPT" || decision == "A";
        }
    }
}
