/*
 * Supplies what OPI receipt formatters share: a context holder built from the request context,
 * currency formatting, and card descriptions derived from the POS response. GetCardType and
 * GetCardEntryString fall back to BIN map lookups on the masked card number when the response
 * lacks issuer, card type or entry name data. Subclasses implement PopulateReceiptData and call
 * these helpers while they build the text.
 */
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.Util;
using WelsaLor.Utilities;
using System;

namespace OperaServiceLibrary.ReceiptData
{
    /// <summary>
    /// Base class for POI receipt printing.
    /// </summary>
    public abstract class OPIReceiptResponseFormatterBase : OPIReceiptResponseFormatter
    {
        private InputBase _ib;
        private HttpRequestContext context { get { return _ib.context; } }

        /// <summary>
        /// Abstract method for building receipt output.
        /// </summary>        
        /// <param name="opiRequest"></param>
        /// <param name="opiResponse"></param>
        /// <param name="posResponse"></param>
        /// <returns></returns>
        public abstract string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse);

        /// <summary>
        /// Creation API.
        /// </summary>
        /// <param name="context">Request context.</param>
        public OPIReceiptResponseFormatterBase(HttpRequestContext context)
        {
            // The context is held through an InputBase, and the BIN map lookups below reach the
            // logger through it.
            this._ib = new InputBase(context);
        }

        /// <summary>
        /// Default for showing the currency ISO code on the receipt.
        /// </summary>
        public virtual bool DisplayCurrencyIsoCodeOnReceiptDefault { get { return false; } }

        /// <summary>
        /// Reads poi.DisplayCurrencyIsoCodeOnReceipt on each call. When that setting is absent, the
        /// subclass's DisplayCurrencyIsoCodeOnReceiptDefault is used instead.
        /// </summary>
        public string FormatCurrency(decimal amount)
        {
            return WelsaLor.ReceiptData.ReceiptUtil.FormatCurrency(amount,
                                                                        WelsaLor.Utilities.ConfigurationManagerEx.GetBooleanSetting("poi.DisplayCurrencyIsoCodeOnReceipt", DisplayCurrencyIsoCodeOnReceiptDefault));
        }

        /// <summary>
        /// A method to process out the type of card used and String for rendered display to user.
        /// </summary>
        /// <param name="posResponse"></param>
        /// <returns>Return the cardType Masked glossed .</returns>
        protected string GetCardType(POSResponse posResponse)
        {
            string cardType = "";
            // Writes back into posResponse: a missing issuer or card type is filled from the BIN
            // map, and "token" is rewritten as "credit", so later code sees the updated values.
            if (string.IsNullOrEmpty(posResponse.IssuerName))
            {
                posResponse.IssuerName = this.LookupIssuerName(posResponse.MaskedCardNumber);
            }
            if (string.IsNullOrEmpty(posResponse.CardType))
            {
                posResponse.CardType = this.LookupCardType(posResponse.MaskedCardNumber);
            }
            else if (posResponse.CardType == "token")
            {
                posResponse.CardType = "credit";
            }

            // Issuers not listed here, including a null issuer after a failed lookup, give an
            // empty string. For issuers with a debit variant, any card type other than "credit"
            // gives the debit text: VISA with "debit" gives "VISA Debit", and so does VISA with a
            // null type.
            switch (posResponse.IssuerName)
            {
                case "DINERSCLUB":
                    cardType = "Diners Club";
                    break;

                case "MASTERCARD":
                    if (posResponse.CardType == "credit")
                    {
                        cardType = "MasterCard";
                    }
                    else
                    {
                        cardType = "MasterCard Debit";
                    }
                    break;

                case "AMEX":
                    cardType = "American Express";
                    break;

                case "JCB":
                    cardType = "JCB";
                    break;

                case "VISA":
                    if (posResponse.CardType == "credit")
                    {
                        cardType = "VISA";
                    }
                    else
                    {
                        cardType = "VISA Debit";
                    }
                    break;

                case "DISCOVER":
                    cardType = "Discover";
                    break;

                case "CHINAUNIONPAY":
                    if (posResponse.CardType == "credit")
                    {
                        cardType = "CUP";
                    }
                    else
                    {
                        cardType = "CUP Debit";
                    }
                    break;
            }

            // Scanned entries show the card type itself, such as "credit", in place of the brand.
            if (posResponse.EntryMode == "scanned")
            {
                cardType = posResponse.CardType;
            }

            return cardType;
        }

        /// <summary>
        /// Looks up the issuer name for a card number prefix.
        /// </summary>
        /// <param name="bin"></param>
        /// <returns></returns>
        protected string LookupIssuerName(string bin)
        {
            // Returns null through the null-conditional chain when no BIN map is available or no
            // prefix matches.
            return BinMapManager.GetBinMap(this.context.Logger)?.LookupPrefix(bin)?.IssuerName;
        }

        /// <summary>
        /// Looks up the card type for a card number prefix.
        /// </summary>
        /// <param name="bin"></param>
        /// <returns></returns>
        protected string LookupCardType(string bin)
        {
            return BinMapManager.GetBinMap(this.context.Logger)?.LookupPrefix(bin)?.CardType;
        }

        protected string LookupCardIssuerEntryName(string bin)
        {
            return BinMapManager.GetBinMap(this.context.Logger)?.LookupPrefix(bin)?.IssuerEntryName;
        }

        protected string GetCardEntryString(POSResponse pr)
        {      
            // A null entry mode is treated as swiped. Unrecognised modes are returned unchanged,
            // so an unexpected value appears raw on the receipt.
            switch (pr.EntryMode ?? "swiped")
            {
                case "swiped":
                    return ResourceStrings.Swiped.ToUpper();
                case "fswipe":
                    return ResourceStrings.Fallback_Swiped;
                case "icc":
                    return ResourceStrings.Chip.ToUpper();
                case "ricc":
                    // When the BIN map has an entry name for the issuer, it goes in front of the
                    // contactless text, joined by a space; otherwise the plain contactless text is
                    // used.
                    string ret = ResourceStrings.Contactless;
                    string entryName = LookupCardIssuerEntryName(pr.MaskedCardNumber);
                    if (!string.IsNullOrEmpty(entryName))
                        ret = string.Format("{0} {1}", entryName, ret);
                    return ret;
                case "rfid":
                    return ResourceStrings.NFC_Track2.ToUpper();
                case "keyed":
                    return ResourceStrings.Manual.ToUpper();
                default:
                    return pr.EntryMode;
            }
        }
    }
}
