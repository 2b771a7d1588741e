/*
 * Copies receipt fields from a transaction response onto a POS response and formats currency
 * amounts. PopulateReceiptData does nothing for signature-capture requests. Otherwise it copies
 * EMV chip tags, mostly upper-cased, onto the POS response, rescales the two amount tags and
 * derives a CVM label through decodeCVM. It then builds a pipe-delimited tag summary, and sets
 * card data and an issuer name looked up with the injected settings. FormatCurrency combines a
 * configuration flag with an overridable default to decide whether ISO codes are shown.
 */
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using System;
using System.Threading;
using WelsaLor.Utilities;
using MsrLib;

namespace OperaServiceLibrary.ReceiptData
{
    /// <summary>
    /// The role of the response formatter is to encapsulate device and domain-specific policy on how transactions are
    /// displayed on receipts as well as setting fields that are necessary to print receipts. This interface provides
    /// for decoupling this logic out of the domain code so that it can variously be customized for deployment-specific
    /// needs.
    /// </summary>
    internal class LegacyReceiptResponseFormatter : IReceiptResponseFormatter
    {
        /// <summary>
        /// Supplied by the constructor and used only for the issuer-name lookup.
        /// </summary>
        private readonly IReceiptSettings _receiptSettings;

        public LegacyReceiptResponseFormatter(IReceiptSettings settings)
        {
            _receiptSettings = settings;
        }

        /// <summary>
        /// This function decodes the 3 byte CVM key returned from the TRC - and does a 2 byte conversion on the result.
        /// </summary>
        /// <param name="tag9F34"> Essentially the Tag9F34 parameter is the 3 byte return from TRC.  We then take the first two to perform the bitwise operation</param>
        /// <returns> A cardholder verification method </returns>
        private static string decodeCVM(string tag9F34)
        {
            // The caller passes "0x" plus the first two characters of Tag9F34. Convert.ToInt16
            // with base 16 accepts that prefix, and non-hex input throws FormatException out to
            // the caller of PopulateReceiptData.
            int value = Convert.ToInt16(tag9F34, 16);
            // Keeps only the low six bits, so the top two bits are ignored: 0x41 and 0x01 both
            // become 0x01, and 0x40 becomes 0x00.
            value &= 0x3F;
            switch (value)
            {
                // A masked code of zero reads as failed CVM processing.
                case 0x00:
                    return ResourceStrings.Fail_CVM_Processing;
                // Codes 1 through 5 are all reported as PIN verified; every other nonzero code,
                // such as 0x1E, falls to the signature label.
                case 0x01:
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x05:
                    return ResourceStrings.Verified_By_PIN;

                default:
                    return ResourceStrings.Signature;

            }

        }
        /// <summary>
        /// Populate TransactionResponse fields that pertain to receipt printing.
        /// </summary>
        /// <param name="preq">POS-level request.</param>
        /// <param name="tr">POS-level response.</param>
        /// <param name="treq">Request instance populated by command and/or config data.</param>
        /// <param name="trsp">Response instance populated by command and/or config data.</param>
        public void PopulateReceiptData(POSRequest preq, POSResponse tr,
            TransactionRequest treq, TransactionResponse trsp)
        {
            // Signature-capture requests leave the POS response untouched: no chip tags, card data
            // or issuer name are copied.
            if (treq.GetSignature)
                return;

            // Chip tags are copied only when the response carries chip data; otherwise the method
            // goes straight to card data.
            ChipData secureChipData = trsp.ReceiptChipData;
            if (secureChipData != null)
            {
                var strBuilder = new System.Text.StringBuilder();
                strBuilder.Clear();
                // Each value is the printable form of its tag, and the null-conditional
                // upper-casing leaves absent tags null rather than throwing. Tag50 is the one tag
                // copied without upper-casing.
                tr.emvAID = secureChipData.GetPrintableValue((int)ChipTags.TAG84)?.ToUpper();
                tr.emvTVR = secureChipData.GetPrintableValue((int)ChipTags.TAG95)?.ToUpper();
                tr.emvIAD = secureChipData.GetPrintableValue((int)ChipTags.TAG9F10)?.ToUpper();
                tr.emvTSI = secureChipData.GetPrintableValue((int)ChipTags.TAG9B)?.ToUpper();
                tr.emvARC = secureChipData.GetPrintableValue((int)ChipTags.TAG8A)?.ToUpper();
                tr.Tag50 = secureChipData.GetPrintableValue((int)ChipTags.TAG50);
                tr.Tag5F2A = secureChipData.GetPrintableValue((int)ChipTags.TAG5F2A)?.ToUpper();
                tr.Tag5F34 = secureChipData.GetPrintableValue((int)ChipTags.TAG5F34)?.ToUpper();
                tr.Tag82 = secureChipData.GetPrintableValue((int)ChipTags.TAG82)?.ToUpper();
                tr.Tag95 = secureChipData.GetPrintableValue((int)ChipTags.TAG95)?.ToUpper();
                tr.Tag9A = secureChipData.GetPrintableValue((int)ChipTags.TAG9A)?.ToUpper();
                tr.Tag9C = secureChipData.GetPrintableValue((int)ChipTags.TAG9C)?.ToUpper();
                // The two amount tags are kept in locals so they can be rescaled before they are
                // stored.
                string tag9F02 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F02)?.ToUpper();
                string tag9F03 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F03)?.ToUpper();
                decimal amount;
                // The amount is parsed with invariant culture, divided by the CurrencySupport
                // value for the current culture's currency decimal digits, and printed with
                // exactly that many decimals. If parsing fails, Tag9F02 keeps its previous value.
                if (decimal.TryParse(tag9F02, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amount))
                    tr.Tag9F02 = (amount / CurrencySupport.GetValue(Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString($"F{Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalDigits}", System.Globalization.CultureInfo.InvariantCulture);

                // Same rescaling for Tag9F03, reusing the amount variable.
                if (decimal.TryParse(tag9F03, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amount))
                    tr.Tag9F03 = (amount / CurrencySupport.GetValue(Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString($"F{Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalDigits}", System.Globalization.CultureInfo.InvariantCulture);
                string tag9F07 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F07);
                // Requiring four characters keeps Substring in range. It drops the first three
                // characters and the last one, so "ABCDEFGH" becomes "DEFG" and a four-character
                // value becomes empty.
                if (tag9F07 != null && tag9F07.Length >= 4)
                    tr.Tag9F07 = tag9F07.ToUpper().Substring(3, tag9F07.Length - 4);
                tr.Tag9F0D = secureChipData.GetPrintableValue((int)ChipTags.TAG9F0D)?.ToUpper();
                tr.Tag9F0E = secureChipData.GetPrintableValue((int)ChipTags.TAG9F0E)?.ToUpper();
                tr.Tag9F0F = secureChipData.GetPrintableValue((int)ChipTags.TAG9F0F)?.ToUpper();
                tr.Tag9F10 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F10)?.ToUpper();
                tr.Tag9F12 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F12)?.ToUpper();
                tr.Tag9F1A = secureChipData.GetPrintableValue((int)ChipTags.TAG9F1A)?.ToUpper();
                tr.Tag9F26 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F26)?.ToUpper();
                tr.Tag9F27 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F27)?.ToUpper();
                tr.Tag9F34 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F34)?.ToUpper();
                // Only the first two characters of Tag9F34 are decoded, so "1E0300" yields the
                // signature label; shorter or missing values leave CVMMethod unset.
                if (tr.Tag9F34 != null && tr.Tag9F34.Length >= 2)
                    tr.CVMMethod = decodeCVM("0x" + tr.Tag9F34.Substring(0, 2));
                tr.Tag9F36 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F36)?.ToUpper();
                tr.Tag9F37 = secureChipData.GetPrintableValue((int)ChipTags.TAG9F37)?.ToUpper();
                // The three terminal action codes come from the transaction response, not the chip
                // data, and are copied only when present.
                string tagDF03 = trsp.TACDefault;
                if (tagDF03 != null) tr.TagDF03 = tagDF03.ToUpper();
                string tagDF04 = trsp.TACDenial;
                if (tagDF04 != null) tr.TagDF04 = tagDF04.ToUpper();
                string tagDF05 = trsp.TACOnline;
                if (tagDF05 != null) tr.TagDF05 = tagDF05.ToUpper();
                tr.Tag50 = secureChipData.GetPrintableValue((int)ChipTags.TAG50);
                tr.Tag5F2A = secureChipData.GetPrintableValue((int)ChipTags.TAG5F2A)?.ToUpper();
                tr.Tag5F34 = secureChipData.GetPrintableValue((int)ChipTags.TAG5F34)?.ToUpper();
                tr.Tag82 = secureChipData.GetPrintableValue((int)ChipTags.TAG82)?.ToUpper();
                tr.Tag95 = secureChipData.GetPrintableValue((int)ChipTags.TAG95)?.ToUpper();
                tr.Tag9A = secureChipData.GetPrintableValue((int)ChipTags.TAG9A)?.ToUpper();
                tr.Tag9C = secureChipData.GetPrintableValue((int)ChipTags.TAG9C)?.ToUpper();
                // Each of the 29 fields writes a labeled entry or nothing, and separators are
                // appended unconditionally. Every field therefore keeps a fixed position even when
                // null, giving 28 pipes in total.
                strBuilder.Append(tr.emvAID != null ? "emvAID: " + tr.emvAID : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.emvTVR != null ? "emvTVR: " + tr.emvTVR : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.emvIAD != null ? "emvIAD: " + tr.emvIAD : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.emvTSI != null ? "emvTSI: " + tr.emvTSI : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.emvARC != null ? "emvARC: " + tr.emvARC : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag50 != null ? "Tag50: " + tr.Tag50 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag5F2A != null ? "Tag5F2A: " + tr.Tag5F2A : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag5F34 != null ? "Tag5F34: " + tr.Tag5F34 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag82 != null ? "Tag82: " + tr.Tag82 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag95 != null ? "Tag95: " + tr.Tag95 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9A != null ? "Tag9A: " + tr.Tag9A : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9C != null ? "Tag9C: " + tr.Tag9C : "");
                strBuilder.Append("|");
                // Amount entries show the values stored on tr, which are the rescaled ones when
                // parsing succeeded.
                strBuilder.Append(tr.Tag9F02 != null ? "Tag9F02: " + tr.Tag9F02 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F03 != null ? "Tag9F03: " + tr.Tag9F03 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F07 != null ? "Tag9F07: " + tr.Tag9F07 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F0D != null ? "Tag9F0D: " + tr.Tag9F0D : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F0E != null ? "Tag9F0E: " + tr.Tag9F0E : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F0F != null ? "Tag9F0F: " + tr.Tag9F0F : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F10 != null ? "Tag9F10: " + tr.Tag9F10 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F12 != null ? "Tag9F12: " + tr.Tag9F12 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F1A != null ? "Tag9F1A: " + tr.Tag9F1A : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F26 != null ? "Tag9F26: " + tr.Tag9F26 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F27 != null ? "Tag9F27: " + tr.Tag9F27 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F34 != null ? "Tag9F34: " + tr.Tag9F34 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F36 != null ? "Tag9F36: " + tr.Tag9F36 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.Tag9F37 != null ? "Tag9F37: " + tr.Tag9F37 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.TagDF03 != null ? "TagDF03: " + tr.TagDF03 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.TagDF04 != null ? "TagDF04: " + tr.TagDF04 : "");
                strBuilder.Append("|");
                strBuilder.Append(tr.TagDF05 != null ? "TagDF05: " + tr.TagDF05 : "");
                // The summary is built from tr's fields after assignment, so it reflects their
                // upper-cased and rescaled forms.
                tr.EmvTagData = strBuilder.ToString();
            }
            
            // Card data is handled independently of chip data, so responses without chip data
            // still get card data and an issuer name when parsing yields a block.
            CardDataBlock cardDataBlock = CardDataBlock.Parse(trsp.CardData);
            if (cardDataBlock != null)
            {
                // A missing card type falls back to "credit" for the issuer lookup.
                string cardType = cardDataBlock[CardDataField.cardType] ?? "credit";

                string mcn = trsp.MaskedCardNumber;
                tr.ResponseCardData = cardDataBlock;
                // The issuer name is looked up from the card type and masked card number, with the
                // injected settings passed along to ReceiptUtil.
                tr.IssuerName = ReceiptUtil.GetIssuerName(_receiptSettings, cardType, mcn);
            }
        }

        /// <summary>
        /// Virtual so a subclass can change the default that FormatCurrency passes to
        /// GetBooleanSetting for the poi.DisplayCurrencyIsoCodeOnReceipt setting.
        /// </summary>
        public virtual bool DisplayCurrencyIsoCodeOnReceiptDefault => false;
        /// <summary>
        /// Performs amount formatting according to FCC currency policy.
        /// </summary>
        public string FormatCurrency(decimal amount)
        {
            // The flag is read on every call and passed with the amount to
            // ReceiptUtil.FormatCurrency, which does the actual formatting.
            return ReceiptUtil.FormatCurrency(amount, ConfigurationManagerEx.GetBooleanSetting("poi.DisplayCurrencyIsoCodeOnReceipt", DisplayCurrencyIsoCodeOnReceiptDefault));
        }
    }
}
