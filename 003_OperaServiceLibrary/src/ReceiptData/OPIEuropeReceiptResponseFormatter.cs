/*
 * Builds the printable receipt text for an OPI card transaction from the OPI request, the OPI
 * response and the POS response. The constructor reads the merchant header and footer lines, the
 * page layout and the OPI options from appSettings for each instance. It also sets a static
 * issuer-ID flag shared by the whole process, but only while that flag is still unset.
 * PopulateReceiptData chooses a layout: industry code "1" gives a compact hotel receipt made of
 * grouped lines, and any other code calls GetPrintDataBody twice so that a merchant copy and then
 * a customer copy are appended to one formatter. GetReceiptFormatter creates that formatter, and
 * GetMarginTypeLabel chooses the wording for the DCC margin.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.ReceiptData
{
    internal class OPIEuropeReceiptResponseFormatter : OPIReceiptResponseFormatterBase
    {
        private InputBase _ib;
        private HttpRequestContext context { get { return _ib.context; } }

        #region Properties

        /// <summary>
        /// These properties hold the raw appSettings strings, so each one is null when its key is
        /// missing. PageWidth and PageMargin are parsed only in GetReceiptFormatter, which falls
        /// back to 40 and 0.
        /// </summary>
        public string MerchantNameShort { get; set; }
        public string MerchantName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Footer { get; set; }
        public string Footer2 { get; set; }
        public string LineTerminator { get; set; }
        public string PageTerminator { get; set; }
        public string PageWidth { get; set; }
        public string PageMargin { get; set; }
        public string OpiDccEnabled { get; set; }
        public string OpiTokenType { get; set; }
        /// <summary>
        /// When this setting is present, it replaces opiRequest.SiteId in the merchant ID line of
        /// the hotel receipt.
        /// </summary>
        public string OpiStoreIdOverride { get; set; }
        public string OpiClientEnvironmentOverride { get; set; }
        public string DisplayEmptyCardInfo { get; set; }
        /// <summary>
        /// Stays null when the setting is absent or cannot be parsed, so null means "no override"
        /// rather than zero.
        /// </summary>
        private decimal? OpiZeroRoomRateOverride { get; set; }
        public bool OPISupportFakeDetokenization { get; set; }
        /// <summary>
        /// This formatter returns true here instead of the base class default.
        /// </summary>
        public override bool DisplayCurrencyIsoCodeOnReceiptDefault { get { return true; } }

        private CardDataBlock cdb { get; set; }

        #endregion

        /// <summary>
        /// Supplies HotelReceiptPrettyPrint for the hotel layout and PrintRefundSignatureLine,
        /// which decides whether refunds get a signature area and footers.
        /// </summary>
        protected readonly OPIReceiptSettings _receiptSettings = new OPIReceiptSettings();

        public OPIEuropeReceiptResponseFormatter(HttpRequestContext context) : base(context)
        {
            MerchantNameShort = ConfigurationManager.AppSettings["merchantNameShort"];
            MerchantName = ConfigurationManager.AppSettings["merchantName"];
            Address1 = ConfigurationManager.AppSettings["address1"];
            Address2 = ConfigurationManager.AppSettings["address2"];
            Footer = ConfigurationManager.AppSettings["footer"];
            Footer2 = ConfigurationManager.AppSettings["footer2"];
            LineTerminator = ConfigurationManager.AppSettings["lineTerminator"];
            PageTerminator = ConfigurationManager.AppSettings["pageTerminator"];
            PageWidth = ConfigurationManager.AppSettings["pageWidth"];
            PageMargin = ConfigurationManager.AppSettings["pageMargin"];

            OpiDccEnabled = ConfigurationManager.AppSettings["opiDccEnabled"];
            OpiTokenType = ConfigurationManager.AppSettings["opiTokenType"];
            OpiStoreIdOverride = ConfigurationManager.AppSettings["opiStoreIdOverride"];
            OpiClientEnvironmentOverride = ConfigurationManager.AppSettings["opiClientEnvironmentOverride"];
            DisplayEmptyCardInfo = ConfigurationManager.AppSettings["opiDisplayEmptyCardInfo"];

            decimal v;
            // Parsing uses NumberStyles.Any with the invariant culture, so the server's locale
            // does not matter: "12.50" gives 12.50m. Empty or non-numeric text leaves the override
            // null.
            if (decimal.TryParse(ConfigurationManager.AppSettings["OpiZeroRoomRateOverride"], NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                OpiZeroRoomRateOverride = v;
            else
                OpiZeroRoomRateOverride = null;

            // Falls back to false when the setting is not configured.
            OPISupportFakeDetokenization = ConfigurationManagerEx.GetBooleanSetting("OPISupportFakeDetokenization", false);

            // OPIIssuerIDSpecified is static and shared by every instance, so config is read only
            // while it has no value. The lock serializes the writers, and constructors that race
            // past the check all write the same parsed value.
            if (!OpiAdapter.OpiTokenResponseCardInfo.OPIIssuerIDSpecified.HasValue)
            {
                lock (lockObject)
                {
                    bool tokenIssuerID;
                    // bool.TryParse ignores case, so "True" gives true. A missing setting or any
                    // text other than true/false gives false.
                    if (!bool.TryParse(ConfigurationManager.AppSettings["OPITokenIssuerIDSpecified"], out tokenIssuerID)) tokenIssuerID = false;

                    OpiAdapter.OpiTokenResponseCardInfo.OPIIssuerIDSpecified = tokenIssuerID;
                }
            }
        }

        /// <summary>
        /// Parses host control data, which is a comma-separated record whose first field selects
        /// the record kind. The fields that are not filled keep their empty-string defaults.
        /// </summary>
        public class GlobalControlData
        {
            public static GlobalControlData Parse(string s)
            {
                var gcd = new GlobalControlData();

                // Null or empty input returns an instance whose fields are all empty.
                if (string.IsNullOrEmpty(s)) return gcd;

                // For example, "GPEH,00,123" splits into three fields and gives BankResponseCode
                // "00" and NewSequenceNumber "123". A shorter "GPEH,00" fills only the response
                // code, because of the length checks below.
                var set = s.Split(comma_array);

                switch (set[0])
                {
                    case "GPEH":
                        if (set.Length >= 2) gcd.BankResponseCode = set[1];
                        if (set.Length >= 3) gcd.NewSequenceNumber = set[2];
                        break;
                    // A "CPCH:TP" record needs at least four fields, and the trace number is the
                    // fourth. For "CPCH:TP,a,b,45", TraceNumber is "45". Any other first field
                    // leaves every value empty.
                    case "CPCH:TP":
                        if (set.Length >= 4) gcd.TraceNumber = set[3];
                        break;
                }

                return gcd;
            }

            /// <summary>
            /// The defaults are empty strings rather than null, so the values can be concatenated
            /// without null checks.
            /// </summary>
            public string BankResponseCode = "";
            public string NewSequenceNumber = "";
            public string TraceNumber = "";

            private static readonly char[] pipe_array = new[] { '|' };
            private static readonly char[] comma_array = new[] { ',' };
        }

        /// <summary>
        /// Returns the text of the whole receipt. The hotel layout writes a single set of grouped
        /// lines, while the other layout writes the merchant copy and then the customer copy, one
        /// after the other.
        /// </summary>
        public override string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            var rf = GetReceiptFormatter();

            // The card data block is indexed only when the raw card data string is present.
            // Otherwise an empty string is parsed instead.
            if (!string.IsNullOrEmpty(posResponse.ResponseCardDataString))
            {
                GlobalControlData.Parse(posResponse.ResponseCardData[CardDataField.hostControlData]);
            }
            else
            {
                GlobalControlData.Parse(string.Empty);
            }
            // The card type is computed once and reused in every section and in both copies.
            var cardType = GetCardType(posResponse);

            if (opiRequest.IndustryCode == "1")
            {
                var pretty = _receiptSettings.HotelReceiptPrettyPrint;

                // The merchant ID shows OpiStoreIdOverride when it is set, and opiRequest.SiteId
                // otherwise.
                rf.WriteGroup(pretty, MerchantNameShort, MerchantName, Address1, Address2,
                    ResourceStrings.Merchant_ID + ": " + (OpiStoreIdOverride ?? opiRequest.SiteId),
                    ResourceStrings.Terminal_ID + ": " + opiRequest.WSNo);

                // The card number gets the credit initial only for the card types "credit" and
                // "token"; every other value, including null, gets the debit initial. The expiry
                // date is always masked. The transaction type uses the resource string named after
                // the enum value and falls back to the plain enum name. The account type line
                // becomes an empty string when no account type is present.
                rf.WriteGroup(pretty,
                    ResourceStrings.Card_No + ": " + posResponse.MaskedLastFour + "(" +
                    ((posResponse.CardType == "credit" || posResponse.CardType == "token") ? ResourceStrings.Credit_Initial : ResourceStrings.Debit_Initial) + ")",
                    ResourceStrings.Expiry_Date + ": XX/XX",
                    ResourceStrings.Card_Type + ": " + cardType,
                    ResourceStrings.Trans_Type + ": " +
                    (ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString()) ?? opiRequest.TransType.ToString()),
                    string.IsNullOrEmpty(posResponse.AccountType) ? string.Empty : ResourceStrings.Account_Type.ToUpper() + ": " + posResponse.AccountType
                );
                // The transaction ID line is an empty string when there is no reconciliation ID.
                rf.WriteGroup(pretty,
                    ResourceStrings.Trans_Time + ": " + opiRequest.TransDateTime,
                    ResourceStrings.RRN.ToUpper() + ": " + opiResponse.RRN,
                    ResourceStrings.Auth_Code + ": " + posResponse.ApprovalCode,
                    (string.IsNullOrEmpty(posResponse.ReconciliationId) ? string.Empty : ResourceStrings.Trans_Id + ": " + posResponse.ReconciliationId),
                    ResourceStrings.Amount.ToUpper() + ": " + FormatCurrency(posResponse.ApprovedAmount));

                // Chip fields are printed only for the entry modes "icc" and "ricc". The
                // application label prefers tag 9F12 and falls back to tag 50 when 9F12 is empty.
                if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                {
                    rf.WriteGroup(pretty,
                        ResourceStrings.App_Label + ": " + (string.IsNullOrEmpty(posResponse.Tag9F12)
                            ? posResponse.Tag50
                            : posResponse.Tag9F12),
                        ResourceStrings.AID.ToUpper() + ": " + posResponse.emvAID);
                }

                if (posResponse.DCCAccepted)
                {
                    string foreignFormattedAmt, exchangeRateStr, marginStr;
                    ReceiptUtil.FormatDccInfo(posResponse.ForeignAmount, posResponse.ForeignCurrencyAlpha,
                        posResponse.ForeignCurrencyScale, posResponse.ExchangeRate, posResponse.Margin,
                        out foreignFormattedAmt, out exchangeRateStr, out marginStr);

                    // The exchange rate quotes one unit of the currency of
                    // RegionInfo.CurrentRegion, not a currency taken from the transaction. For
                    // example: "1 EUR = <rate>".
                    rf.WriteGroup(pretty,
                        ResourceStrings.Exchange_Rate + ": 1 " + RegionInfo.CurrentRegion.ISOCurrencySymbol + " = " + exchangeRateStr,
                        ResourceStrings.Rate_includes + " " + marginStr + "% " + GetMarginTypeLabel(posResponse.ResponseCardData, RegionInfo.CurrentRegion.ISOCurrencySymbol, posResponse.ForeignCurrencyAlpha),
                        ResourceStrings.Transaction_Currency + ": " + foreignFormattedAmt);

                    rf.WriteLine(posResponse.DCCDisclaimer);
                }
            }
            else
            {
                // Copy 1 is the merchant copy and copy 2 is the customer copy. Both are written
                // into the same formatter, so the returned string holds both copies, each ending
                // with PageTerminator.
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 1);
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 2);
            }

            return rf.ToString();
        }

        /// <summary>
        /// A margin type in the card data wins. When the block is null or the value is empty,
        /// DccMarginTypeHandler derives the type from the local and foreign currency pair. "2" maps
        /// to the margin-over-ECB wording, "3" to the margin-under-ECB wording, and anything else,
        /// null included, to the generic margin label.
        /// </summary>
        private string GetMarginTypeLabel(CardDataBlock cardDataBlock, string localCurrencyAlpha, string foreignCurrencyAlpha)
        {
            string marginType = null;
            if (cardDataBlock != null)
            {
                marginType = cardDataBlock[CardDataField.dccMarginType];
            }
            
            if (string.IsNullOrEmpty(marginType))
            {
                marginType = DccMarginTypeHandler.GetMarginType(localCurrencyAlpha, foreignCurrencyAlpha);
            }

            switch (marginType)
            {
                case "2":
                    return ResourceStrings.Margin_Over_ECB_Rate;
                case "3":
                    return ResourceStrings.Margin_Under_ECB_Rate;
                default:
                    return ResourceStrings.Margin;
            }
        }

        /// <summary>
        /// Writes one copy of the receipt: type 1 is the merchant copy and any other value is the
        /// customer copy. includeSignature is true for every transaction type except refunds.
        /// Refunds get it only when PrintRefundSignatureLine is set, and it controls both the
        /// signature area and the footers.
        /// </summary>
        private void GetPrintDataBody(WelsaLor.ReceiptData.ReceiptFormatter rf, OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse, string cardType, int type)
        {
            var includeSignature = opiRequest.TransType != TransType.Refund || _receiptSettings.PrintRefundSignatureLine;

            if (!string.IsNullOrEmpty(posResponse.ResponseCardDataString))
            {
                GlobalControlData.Parse(posResponse.ResponseCardData[CardDataField.hostControlData]);
            }
            else
            {
                GlobalControlData.Parse(string.Empty);
            }

            rf.WriteConditionalLine(null, MerchantNameShort);
            rf.WriteConditionalLine(null, MerchantName);
            rf.WriteConditionalLine(null, Address1);
            rf.WriteConditionalLine(null, Address2);

            if (type == 1)
                rf.WriteLine(null, ResourceStrings.Merchant_Copy);
            else
                rf.WriteLine(null, ResourceStrings.Customer_Copy);

            rf.WriteBlankLine();

            // A void prints a Reversal banner. Other types use their localized name in upper case,
            // or the enum name upper-cased with the invariant culture when no resource exists.
            if (opiRequest.TransType == TransType.Void)
            {
                rf.WriteBanner('*', ResourceStrings.Reversal.ToUpper());
            }
            else
            {
                rf.WriteBanner('*', ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString())?.ToUpper() ?? opiRequest.TransType.ToString().ToUpperInvariant());     
            }

            // Only the decision "A" prints Approved; every other decision value prints the
            // declined text.
            if (posResponse.Decision == "A")
                rf.WriteLine(null, ResourceStrings.Approved.ToUpper());
            else
                rf.WriteLine(null, ResourceStrings.Transaction_Declined.ToUpper());

            rf.WriteBlankLine();
            // Sets the column offset for the amount lines. Every copy sets it back to 12 here,
            // because the chip section below narrows it to 5.
            rf.SetCol2Offset(12);

            // Sale and gratuity are split out only when a nonzero tip exists. For example, an
            // approved amount of 55.00 with a tip of 5.00 prints Sale 50.00, Gratuity 5.00 and
            // Total 55.00. A zero approved amount suppresses both the Sale line and the Total
            // line.
            if (posResponse.ApprovedAmount != 0m && posResponse.TipAmount != null && posResponse.TipAmount != 0m)
                rf.WriteLine(ResourceStrings.Sale + ":", null, FormatCurrency((posResponse.ApprovedAmount - (decimal)posResponse.TipAmount)));
            if (posResponse.TipAmount != null && posResponse.TipAmount != 0m)
                rf.WriteLine(ResourceStrings.Gratuity + ":", null, FormatCurrency((decimal)posResponse.TipAmount));
            if (posResponse.ApprovedAmount != 0m)
                rf.WriteLine(ResourceStrings.Total + ":", null, FormatCurrency(posResponse.ApprovedAmount));

            if (posResponse.DCCAccepted)
            {
                string foreignFormattedAmt, exchangeRateStr, marginStr;
                ReceiptUtil.FormatDccInfo(posResponse.ForeignAmount, posResponse.ForeignCurrencyAlpha,
                    posResponse.ForeignCurrencyScale, posResponse.ExchangeRate, posResponse.Margin,
                    out foreignFormattedAmt, out exchangeRateStr, out marginStr);

                // Holds the same DCC content as the hotel layout, but printed one item per line
                // instead of as a group.
                rf.WriteLine(ResourceStrings.Exchange_Rate + ": 1 " + RegionInfo.CurrentRegion.ISOCurrencySymbol + " = " + exchangeRateStr);
                rf.WriteLine(ResourceStrings.Rate_includes + " " + marginStr + "% " + GetMarginTypeLabel(posResponse.ResponseCardData, RegionInfo.CurrentRegion.ISOCurrencySymbol, posResponse.ForeignCurrencyAlpha));
                rf.WriteLine(ResourceStrings.Transaction_Currency + ": " + foreignFormattedAmt);
                rf.WriteLine(posResponse.DCCDisclaimer);
            }

            rf.WriteBlankLine();

            rf.Write2Col(ResourceStrings.Card_Type, cardType);
            rf.Write2Col(ResourceStrings.Entry_Mode, GetCardEntryString(posResponse));
            // The expiry date is always masked and is never taken from the response.
            rf.Write2Col(ResourceStrings.Expiry_Date, "**/**");
            rf.Write2Col(ResourceStrings.Card_No, posResponse.MaskedLastFour);
            // The auth code is printed only on an approval; the balance line below appears only
            // when the balance is present and nonzero.
            if (posResponse.Decision == "A")
                rf.Write2Col(ResourceStrings.Auth_Code, posResponse.ApprovalCode);
            if (!string.IsNullOrEmpty(posResponse.ReconciliationId))
                rf.Write2Col(ResourceStrings.Trans_Id, posResponse.ReconciliationId);
            if (posResponse.AccountBalance != null && posResponse.AccountBalance != 0m)
                rf.Write2Col(ResourceStrings.Account_Balance, FormatCurrency((decimal)posResponse.AccountBalance));

            rf.WriteBlankLine();

            // The chip section prints the transaction type, the application label and the EMV
            // tags. The narrower offset of 5 fits the short tag labels and stays in force until
            // the next copy resets it.
            if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
            {
                rf.Write2Col(ResourceStrings.Trans_Type, ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString()) ?? opiRequest.TransType.ToString());
                rf.Write2Col(ResourceStrings.App_Label, string.IsNullOrEmpty(posResponse.Tag9F12) ? posResponse.Tag50 : posResponse.Tag9F12);

                rf.SetCol2Offset(5);
                if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                {
                    rf.Write2Col(ResourceStrings.AID.ToUpper(), posResponse.emvAID);
                    rf.Write2Col(ResourceStrings.TVR.ToUpper(), posResponse.emvTVR);
                    rf.Write2Col(ResourceStrings.IAD.ToUpper(), posResponse.emvIAD);
                    rf.Write2Col(ResourceStrings.TSI.ToUpper(), posResponse.emvTSI);
                    rf.Write2Col(ResourceStrings.ARC.ToUpper(), posResponse.emvARC);
                    rf.Write2Col(ResourceStrings.PSN.ToUpper(), posResponse.Tag5F34);
                    rf.Write2Col(ResourceStrings.CVM.ToUpper(), posResponse.Tag9F34);
                    rf.Write2Col(ResourceStrings.ATC.ToUpper(), posResponse.Tag9F36);
                    rf.Write2Col(ResourceStrings.TT.ToUpper(), posResponse.Tag9C);
                    rf.Write2Col(ResourceStrings.AC.ToUpper(), posResponse.Tag9F26);
                    rf.Write2Col(ResourceStrings.CID.ToUpper(), posResponse.Tag9F27);
                }

                rf.WriteBlankLine();
            }

            if (!string.IsNullOrEmpty(posResponse.AccountType))
                rf.Write2Col(ResourceStrings.Account_Type.ToUpper(), posResponse.AccountType);

            // Only "R" gets the declined closing here. Any other decision, including one that is
            // neither "A" nor "R", goes on to the approval or signature text below.
            if (posResponse.Decision == "R")
            {
                rf.WriteLine(null, ResourceStrings.Transaction_Declined.ToUpper());
                rf.WriteBlankLine();
            }
            else
            if (!includeSignature)
            {
                // Verification messages are checked in this order: PIN, then device, then error
                // code 3021 (offline approval), and a plain Approved otherwise.
                if (posResponse.CVMMethod == "Verified by PIN")
                    rf.WriteLine(null, ResourceStrings.Approved_With_PIN);						//   "Verified by PIN"
                else if (posResponse.CVMMethod == "Verified by Device")
                    rf.WriteLine(null, ResourceStrings.Approved_With_Device);					//   "Verified by Device"
                else if (posResponse.ErrorCode == "3021")
                    rf.WriteLine(null, ResourceStrings.Offline_Approved);						//   3021 "Offline approved. Signature required to settle transaction"
                else
                    rf.WriteLine(null, ResourceStrings.Approved.ToUpper());                     //Else
                rf.WriteBlankLine();
            }
            else
            {
                // The merchant copy gets two extra blank lines and a signature line. The customer
                // copy gets an approved-with-signature notice instead, or its offline variant when
                // the error code is 3021.
                rf.WriteBlankLine();
                if (type == 1)
                {
                    if (includeSignature)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteSignatureLine();
                    }
                }
                else if (posResponse.ErrorCode == "3021")
                    rf.WriteLine(null, ResourceStrings.Offline_Approved_with_Signature);
                else
                    rf.WriteLine(null, ResourceStrings.Approved_With_Signature);
            }

            // A refund without a signature area also gets no footer lines, but every copy still
            // ends with PageTerminator.
            if (includeSignature)
            {
                rf.WriteConditionalLine(null, Footer);
                rf.WriteConditionalLine(null, Footer2);
            }
            rf.WriteRaw(PageTerminator);
        }

        /// <summary>
        /// Builds the formatter from the layout settings. A missing or non-numeric margin becomes 0
        /// and a missing or non-numeric width becomes 40, and the line terminator defaults to "\n".
        /// The margin is added to the width, so width 40 with margin 2 sets a total print width of
        /// 42 with a left margin of 2.
        /// </summary>
        private WelsaLor.ReceiptData.ReceiptFormatter GetReceiptFormatter()
        {
            int margin;
            if (!int.TryParse(PageMargin, out margin))
                margin = 0;

            int width;
            if (!int.TryParse(PageWidth, out width))
                width = 40;

            var formatter = new WelsaLor.ReceiptData.ReceiptFormatter
            {
                EOL  = LineTerminator ?? "\n"
            };
            formatter.SetPrintWidth(width + margin, margin, 0);
            return formatter;
        }
        /// <summary>
        /// This lock is static, so one object serializes the write of the shared issuer-ID flag
        /// across all constructor calls.
        /// </summary>
        private static readonly object lockObject = new object();
    }
}
