/*
 * Turns one space-separated configuration record for an EMV application identifier into a set of
 * readonly fields. Parse splits the text into tokens and reads the AID and the tag 8A text as they
 * stand. It maps a two-digit code to a CardBrand and converts the flag tokens to booleans through
 * GetConfigurationBool. The first seven tokens are mandatory. The eight optional flag tokens after
 * them default to false, and the final optional token, the online PIN key index, defaults to the
 * asterisk marker. Input too short to hold the mandatory part yields null instead of throwing.
 */
using System;
using MsrLib.Enums;

namespace RbaLib.Upp.Emv
{
    internal class EmvAidConfiguration
    {
        /// <summary>
        /// Sentinel stored in OnlinePinKeyIndex when the record has no sixteenth token, so no
        /// explicit key index was configured.
        /// </summary>
        public const char UseDefaultPinEncryptionKeyIndex = '*';

        internal readonly string AID;
        internal readonly string Tag8A;
        internal readonly bool AllowPINBypass;
        internal readonly CardBrand CardBrand;
        internal readonly bool IsUsCommonDebit;
        internal readonly bool ForceCashback;
        internal readonly bool PanConsistencyCheck;
        internal readonly bool AllowContactlessPinBypass;
        internal readonly bool AllowPinBypassCashback;
        internal readonly bool AllowOfflinePinCashback;
        internal readonly bool AllowOnlinePinCashback;
        internal readonly bool AllowSignatureCashback;
        internal readonly bool AllowNoCvmCashback;
        internal readonly bool AllowEmvRefundVoidReturnOption;
        internal readonly bool AllowOptimizedQuickChip;
        internal readonly char OnlinePinKeyIndex;

        /// <summary>
        /// Positional constructor whose parameter order matches the token order Parse reads.
        /// Reordering parameters would silently swap flags between fields.
        /// </summary>
        public EmvAidConfiguration(string aid, string tag8A, bool pinByPass, CardBrand cardBrand, bool commonDebit, bool forceCashback, bool panConsistencyCheck,
                            bool contactlessPinBypass, bool pinBypassCashback, bool offlinePinCashback, bool onlinePinCashback, bool signatureCashback, bool noCvmCashback, bool emvRefundVoidReturnOption, bool optimizedQuickChip, char onlinePinKeyIndex)
        {
            AID = aid;
            Tag8A = tag8A;
            AllowPINBypass = pinByPass;
            CardBrand = cardBrand;
            IsUsCommonDebit = commonDebit;
            ForceCashback = forceCashback;
            PanConsistencyCheck = panConsistencyCheck;
            AllowContactlessPinBypass = contactlessPinBypass;
            AllowPinBypassCashback = pinBypassCashback;
            AllowOfflinePinCashback = offlinePinCashback;
            AllowOnlinePinCashback = onlinePinCashback;
            AllowSignatureCashback = signatureCashback;
            AllowNoCvmCashback = noCvmCashback;
            AllowEmvRefundVoidReturnOption = emvRefundVoidReturnOption;
            AllowOptimizedQuickChip = optimizedQuickChip;
            OnlinePinKeyIndex = onlinePinKeyIndex;
        }

        internal static EmvAidConfiguration Parse(string data)
        {
            // Rejects null, empty or any string under 30 characters before splitting, even if such
            // a short string happens to contain seven tokens.
            if (string.IsNullOrEmpty(data) || data.Length < 30)
                return null;

            // Runs of spaces collapse because empty entries are dropped, so "A  B" gives two
            // tokens; tabs are not separators.
            string[] elements = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens 0 to 6 are required: AID, tag 8A, PIN bypass, brand, common debit, force
            // cashback and PAN consistency check. Fewer tokens returns null.
            if (elements.Length < 7)
                return null;

            string aid = elements[0];
            string tag8A = elements[1];
            bool pinBypass = GetConfigurationBool(elements[2]);
            CardBrand cardBrand = CardBrand.Unknown;
            // Brand codes must be exactly two characters: "02" gives Visa, but "2" or an unlisted
            // code such as "09" falls to Unknown without failing the parse.
            switch (elements[3])
            {
                case "01":
                    cardBrand = CardBrand.MasterCard;
                    break;
                case "02":
                    cardBrand = CardBrand.Visa;
                    break;
                case "03":
                    cardBrand = CardBrand.Interac;
                    break;
                case "04":
                    cardBrand = CardBrand.AmericanExpress;
                    break;
                case "05":
                    cardBrand = CardBrand.Discover;
                    break;
                case "06":
                    cardBrand = CardBrand.UsDebit;
                    break;
                case "07":
                    cardBrand = CardBrand.UnionPay;
                    break;
                case "08":
                    cardBrand = CardBrand.JCB;
                    break;
                default:
                    cardBrand = CardBrand.Unknown;
                    break;
            }

            bool commonDebit = GetConfigurationBool(elements[4]);
            bool forceCashback = GetConfigurationBool(elements[5]);
            bool panConsistencyCheck = GetConfigurationBool(elements[6]);
            // Each optional token below is read only when the array is long enough. For example, a
            // 10-token record sets contactlessPinBypass, pinBypassCashback and offlinePinCashback
            // from tokens 7 to 9 and leaves the rest false.
            bool contactlessPinBypass;
            if (elements.Length > 7)
                contactlessPinBypass = GetConfigurationBool(elements[7]);
            else
                contactlessPinBypass = false;
            bool pinBypassCashback;
            if (elements.Length > 8)
                pinBypassCashback = GetConfigurationBool(elements[8]);
            else
                pinBypassCashback = false;
            bool offlinePinCashback;
            if (elements.Length > 9)
                offlinePinCashback = GetConfigurationBool(elements[9]);
            else
                offlinePinCashback = false;
            bool onlinePinCashback;
            if (elements.Length > 10)
                onlinePinCashback = GetConfigurationBool(elements[10]);
            else
                onlinePinCashback = false;
            bool signatureCashback;
            if (elements.Length > 11)
                signatureCashback = GetConfigurationBool(elements[11]);
            else
                signatureCashback = false;
            bool noCvmCashback;
            if (elements.Length > 12)
                noCvmCashback = GetConfigurationBool(elements[12]);
            else
                noCvmCashback = false;
            bool emvRefundVoidReturnOption;
            if (elements.Length > 13)
                emvRefundVoidReturnOption = GetConfigurationBool(elements[13]);
            else
                emvRefundVoidReturnOption = false;
            bool optimizedQuickChip;
            if (elements.Length > 14)
                optimizedQuickChip = GetConfigurationBool(elements[14]);
            else
                optimizedQuickChip = false;
            char onlinePinKeyIndex;
            // Only the first character of token 15 is kept, so "12" yields '1'; any tokens beyond
            // index 15 are ignored.
            if (elements.Length > 15)
                onlinePinKeyIndex = elements[15][0];
            else
                onlinePinKeyIndex = UseDefaultPinEncryptionKeyIndex;

            return new EmvAidConfiguration(aid, tag8A, pinBypass, cardBrand, commonDebit, forceCashback, panConsistencyCheck, contactlessPinBypass, pinBypassCashback, offlinePinCashback, onlinePinCashback, signatureCashback, noCvmCashback, emvRefundVoidReturnOption, optimizedQuickChip, onlinePinKeyIndex);
        }

        /// <summary>
        /// A flag is true only for a single-character token other than "0": "1" and "Y" give true,
        /// while "0", "00" and "10" give false.
        /// </summary>
        private static bool GetConfigurationBool(string data)
        {
            return (!string.IsNullOrEmpty(data) && data.Length == 1 && data != "0");
        }
    }
}
