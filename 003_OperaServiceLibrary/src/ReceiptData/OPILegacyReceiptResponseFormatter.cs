/*
 * Builds the text of an OPI card receipt in the legacy layout, using merchant and layout values
 * read from app settings in the constructor. PopulateReceiptData gets a ReceiptFormatter sized
 * from the page width and margin settings and resolves the card type text through the base class.
 * It then writes either grouped hotel lines (IndustryCode "1") or, through two GetPrintDataBody
 * calls, a merchant copy followed by a customer copy in the same output. GlobalControlData splits
 * the host control data on the POS response to supply the bank response code. A static lock guards
 * the setting of a shared issuer-ID flag.
 */
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.Exceptions;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;

namespace OperaServiceLibrary.ReceiptData
{
    /// <summary>
    /// OPI legacy receipt response formatter.
    /// </summary>    
    internal class OPILegacyReceiptResponseFormatter : OPIReceiptResponseFormatterBase
    {
        private InputBase _ib;
        private HttpRequestContext context { get { return _ib.context; } }

        // Perhaps not intuitive but these flow the config values for OLD formatter to the ultimate sinks. Luckily this type (and the class that contains it) are marked internal.
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Footer { get; set; }
        public string Footer2 { get; set; }
        public string MerchantNameShort { get; set; }
        public string MerchantName { get; set; }
        public string PageMargin { get; set; }
        public string PageTerminator { get; set; }
        public string PageWidth { get; set; }
        public string LineTerminator { get; set; }
        public string OpiDccEnabled { get; set; }
        public string OpiTokenType { get; set; }
        public string OpiStoreIdOverride { get; set; }
        public string OpiClientEnvironmentOverride { get; set; }
        public string DisplayEmptyCardInfo { get; set; }
        private decimal? OpiZeroRoomRateOverride { get; set; }
        public bool OPISupportFakeDetokenization { get; set; }

        protected readonly OPIReceiptSettings _receiptSettings = new OPIReceiptSettings();

        /// <summary>
        /// Construct receipt based on Legacy design.
        /// </summary>
        /// <param name="context"></param>
        internal OPILegacyReceiptResponseFormatter(HttpRequestContext context)
            : base(context)
        {
            // Every instance reads these settings again when it is constructed. A missing key
            // leaves the property null: GetReceiptFormatter then falls back to defaults for the
            // layout values, and the store ID override falls back to the request's SiteId.
            this.MerchantNameShort = ConfigurationManager.AppSettings["merchantNameShort"];
            this.MerchantName = ConfigurationManager.AppSettings["merchantName"];
            this.Address1 = ConfigurationManager.AppSettings["address1"];
            this.Address2 = ConfigurationManager.AppSettings["address2"];
            this.Footer = ConfigurationManager.AppSettings["footer"];
            this.Footer2 = ConfigurationManager.AppSettings["footer2"];
            this.LineTerminator = ConfigurationManager.AppSettings["lineTerminator"];
            this.PageTerminator = ConfigurationManager.AppSettings["pageTerminator"];
            this.PageWidth = ConfigurationManager.AppSettings["pageWidth"];
            this.PageMargin = ConfigurationManager.AppSettings["pageMargin"];
            this.OpiDccEnabled = ConfigurationManager.AppSettings["opiDccEnabled"];
            this.OpiTokenType = ConfigurationManager.AppSettings["opiTokenType"];
            this.OpiStoreIdOverride = ConfigurationManager.AppSettings["opiStoreIdOverride"];
            this.OpiClientEnvironmentOverride = ConfigurationManager.AppSettings["opiClientEnvironmentOverride"];
            this.DisplayEmptyCardInfo = ConfigurationManager.AppSettings["opiDisplayEmptyCardInfo"];

            decimal opiZeroRoomRateOverride;
            // Parsed with NumberStyles.Any and the invariant culture, so "0.01" gives 0.01
            // whatever the thread culture is. A missing or unparsable value leaves the override
            // null rather than zero.
            if (decimal.TryParse(ConfigurationManager.AppSettings["OpiZeroRoomRateOverride"], NumberStyles.Any, CultureInfo.InvariantCulture, out opiZeroRoomRateOverride))
            {
                this.OpiZeroRoomRateOverride = opiZeroRoomRateOverride;
            }
            else
            {
                this.OpiZeroRoomRateOverride = null;
            }
            // Defaults to false when the setting is absent.
            this.OPISupportFakeDetokenization = ConfigurationManagerEx.GetBooleanSetting("OPISupportFakeDetokenization", false);

            //IIN is not sent in OPI for Conexxus settings, so hydrate for use in GetCardType and GetCardEntryString in the generation of receipts.
            if (OpiTokenResponseCardInfo.OPIIssuerIDSpecified == null)
            {
                // Runs while the static flag is still null, and the lock keeps concurrent
                // constructors from writing the shared flag at the same moment. A missing or
                // non-boolean setting, such as "yes", stores false, so once this block runs the
                // flag holds a value and later constructions skip the block.
                lock (lockObject)
                {
                    bool opiIssuerIDSpecified;
                    if (!bool.TryParse(ConfigurationManager.AppSettings["OPITokenIssuerIDSpecified"], out opiIssuerIDSpecified))
                        opiIssuerIDSpecified = false;
                    OpiTokenResponseCardInfo.OPIIssuerIDSpecified = opiIssuerIDSpecified;
                }
            }
        }

        private static readonly IFormatProvider OpiCulture = CultureInfo.InvariantCulture;

        // this object is just used to serialize updates this processes single property OpiTokenResponseCardInfo.OPIIssuerIDSpecified, if we do
        // decide to use it for more properties then, we may wish to use a different locking strategy.
        private static readonly object lockObject = new object();

        /// <summary>
        /// Holds fields pulled from a comma-separated host control data string. Every field starts
        /// as an empty string, so callers can print them without null checks.
        /// </summary>
        public class GlobalControlData
        {
            public string BankResponseCode = "";
            public string NewSequenceNumber = "";
            public string TraceNumber = "";

            private static readonly char[] pipe_array = new char[] { '|' };
            private static readonly char[] comma_array = new char[] { ',' };

            /// <summary>
            /// Chooses fields by the first comma-separated token. "GPEH,00,123" gives
            /// BankResponseCode "00" and NewSequenceNumber "123"; "CPCH:TP,a,b,c" gives TraceNumber
            /// "c". Shorter inputs fill only the positions present, and any other leading token, or
            /// null or empty input, returns all fields empty.
            /// </summary>
            public static GlobalControlData Parse(string s)
            {
                var result = new GlobalControlData();
                if (String.IsNullOrEmpty(s))
                    return result;

                string[] p1 = s.Split(comma_array);

                switch (p1[0])
                {
                    case "GPEH":
                        if (p1.Length >= 2)
                            result.BankResponseCode = p1[1];
                        if (p1.Length >= 3)
                            result.NewSequenceNumber = p1[2];
                        break;
                    case "CPCH:TP":
                        if (p1.Length >= 4)
                            result.TraceNumber = p1[3];
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the whole receipt as one string from the formatter. GetCardType runs first
        /// because it fills an empty CardType from the BIN map and turns "token" into "credit", and
        /// the card-number lines below rely on that value to pick the credit or debit initial.
        /// </summary>
        public override string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            var rf = GetReceiptFormatter();
            string cardType = GetCardType(posResponse);

            // Hotel requests get one grouped receipt with no copy headings, signature area or page
            // terminator. All other industry codes go to the two-copy layout.
            if (opiRequest.IndustryCode == "1") // hotel
            {
                bool pp = this._receiptSettings.HotelReceiptPrettyPrint;
                // The store ID override wins whenever it is non-null, even when it is empty; only
                // a missing setting falls back to the request's SiteId.
                rf.WriteGroup(pp
                    , this.MerchantNameShort
                    , this.MerchantName
                    , this.Address1
                    , this.Address2
                    , ResourceStrings.Merchant_ID + ": " + (this.OpiStoreIdOverride ?? opiRequest.SiteId)
                    , ResourceStrings.Terminal_ID + ": " + opiRequest.WSNo);
                rf.WriteGroup(pp
                    , ResourceStrings.Card_No + ": " + posResponse.MaskedLastFour + "(" + ((posResponse.CardType == "credit" || posResponse.CardType == "token") ? ResourceStrings.Credit_Initial : ResourceStrings.Debit_Initial) + ")"
                    , ResourceStrings.Expiry_Date + ": XX/XX"
                    , ResourceStrings.Card_Type + ": " + cardType
                    , ResourceStrings.Trans_Type + ": " + opiRequest.TransType);
                // The transaction ID entry is passed as an empty string when ReconciliationId is
                // absent. The amount uses the current thread culture for its decimal separator, so
                // 12.5 prints as "12.50" under en-US and "12,50" under de-DE.
                rf.WriteGroup(pp
                    , ResourceStrings.Trans_Time + ": " + opiRequest.TransDateTime
                    , ResourceStrings.RRN.ToUpper() + ": " + opiResponse.RRN
                    , ResourceStrings.Auth_Code + ": " + posResponse.ApprovalCode
                    , (string.IsNullOrEmpty(posResponse.ReconciliationId) ? string.Empty : ResourceStrings.Trans_Id + ": " + posResponse.ReconciliationId)
                    , ResourceStrings.Amount.ToUpper() + ": $ " + String.Format("{0:0.00}", posResponse.ApprovedAmount));
                // Chip and contactless chip entries add the application label and the AID.
                if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                {
                    rf.WriteGroup(pp
                        , ResourceStrings.App_Label + ": " + posResponse.Tag50
                        , ResourceStrings.AID.ToUpper() + ": " + posResponse.emvAID);
                }

                // DCC additions
                if (posResponse.DCCAccepted)
                {
                    string foreignTxnAmount,
                           exchangeRate,
                           dccMargin;

                    // Turns the raw foreign amount, currency, scale, rate and margin into display
                    // strings through the out parameters.
                    WelsaLor.ReceiptData.ReceiptUtil.FormatDccInfo(
                                                                                                            posResponse.ForeignAmount,
                                                                                                            posResponse.ForeignCurrencyAlpha,
                                                                                                            posResponse.ForeignCurrencyScale,
                                                                                                            posResponse.ExchangeRate,
                                                                                                            posResponse.Margin,
                                                                                                            out foreignTxnAmount,
                                                                                                            out exchangeRate,
                                                                                                            out dccMargin);

                    // The home side of the exchange rate uses the ISO currency code of
                    // RegionInfo.CurrentRegion, not the configured merchant currency.
                    rf.WriteGroup(pp
                        , ResourceStrings.Exchange_Rate + ": 1 " + System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol + " = " + exchangeRate
                        , ResourceStrings.Rate_includes + " " + dccMargin + "% " + ResourceStrings.Margin.ToLower()
                        , ResourceStrings.Transaction_Currency + ": " + foreignTxnAmount
                    );
                    rf.WriteLine(posResponse.DCCDisclaimer);     // no heading text.
                }
            }
            else
            {
                // The merchant copy (1) is written before the customer copy (2) into the same
                // formatter, and each copy ends with the page terminator.
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 1);
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 2);
            }

            return rf.ToString();
        }

        private void GetPrintDataBody(ReceiptFormatter rf, OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse, string cardType, int type)
        {
            // Host control data is read only when the card data string is non-empty. Otherwise the
            // parsed object has all fields empty, so the response code line prints blank.
            var tokenData = string.IsNullOrEmpty(posResponse.ResponseCardDataString) ? GlobalControlData.Parse(String.Empty) : GlobalControlData.Parse((string)posResponse.ResponseCardData[WelsaLor.CardDataField.hostControlData]);
            // The signature area needs PrintSignatureLine, and refunds also need
            // PrintRefundSignatureLine. A refund with the refund setting off shows no signature
            // area even when the general setting is on.
            bool SignatureLineDisplay = ((opiRequest.TransType != TransType.Refund || this._receiptSettings.PrintRefundSignatureLine) && this._receiptSettings.PrintSignatureLine);

            rf.WriteConditionalLine(null, this.MerchantNameShort);
            rf.WriteConditionalLine(null, this.MerchantName);
            rf.WriteConditionalLine(null, this.Address1);
            rf.WriteConditionalLine(null, this.Address2);
            // Type 1 labels the merchant copy; any other value labels the customer copy.
            if (type == 1)
                rf.WriteLine(null, ResourceStrings.Merchant_Copy);
            else
                rf.WriteLine(null, ResourceStrings.Customer_Copy);
            rf.WriteBlankLine();
            rf.Write2Col(ResourceStrings.Merchant_ID, this.OpiStoreIdOverride ?? opiRequest.SiteId);
            rf.Write2Col(ResourceStrings.Terminal_ID, opiRequest.WSNo);
            // The check and table numbers come from GuestNo and ChargeInfo on the request.
            rf.Write2Col(ResourceStrings.Check_No, opiRequest.GuestNo);
            rf.Write2Col(ResourceStrings.Table_No, opiRequest.ChargeInfo);
            rf.Write2Col(ResourceStrings.Server, opiRequest.Operator);
            rf.Write2Col(ResourceStrings.Card_No, posResponse.MaskedLastFour + "(" + ((posResponse.CardType == "credit" || posResponse.CardType == "token") ? ResourceStrings.Credit_Initial : ResourceStrings.Debit_Initial) + ")");
            rf.Write2Col(ResourceStrings.Expiry_Date, "**/**");
            rf.Write2Col(ResourceStrings.Card_Type, cardType);
            rf.Write2Col(ResourceStrings.Trans_Type, opiRequest.TransType.ToString());
            rf.Write2Col(ResourceStrings.Trans_Time, opiRequest.TransDateTime.ToString());
            rf.Write2Col(ResourceStrings.RRN.ToUpper(), opiResponse.RRN);
            rf.Write2Col(ResourceStrings.Entry_Mode, GetCardEntryString(posResponse));
            rf.Write2Col(ResourceStrings.Auth_Code, posResponse.ApprovalCode);
            if (!string.IsNullOrEmpty(posResponse.ReconciliationId))
            {
                // The ReconciliationId may be null on a Hermes decline
                rf.Write2Col(ResourceStrings.Trans_Id, posResponse.ReconciliationId);
            }
            rf.Write2Col(ResourceStrings.Response_Code.ToUpper(), tokenData.BankResponseCode);
            if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
            {
                rf.Write2Col(ResourceStrings.App_Label, posResponse.Tag50);
                rf.Write2Col(ResourceStrings.AID.ToUpper(), posResponse.emvAID);
                rf.Write2Col(ResourceStrings.ARC.ToUpper(), posResponse.emvARC);
                rf.Write2Col(ResourceStrings.TVR.ToUpper(), posResponse.emvTVR);
                rf.Write2Col(ResourceStrings.TSI.ToUpper(), posResponse.emvTSI);
                rf.Write2Col(ResourceStrings.IAD.ToUpper(), posResponse.emvIAD);
            }

            rf.WriteBlankLine();
            // With a signature area, the amount goes above the approval status; without one, the
            // else branch below writes it at the bottom instead. So each copy gets exactly one
            // amount line.
            if (SignatureLineDisplay)
            {
                rf.WriteLine(ResourceStrings.Amount.ToUpper(), null, String.Format("$ {0:0.00}   ", posResponse.ApprovedAmount));
                rf.WriteBlankLine();
                rf.WriteBlankLine();
            }

            // The status checks run in order. Decision "R" shows declined even when the error code
            // is 3021. Error code 3021 means offline approval, PIN verification needs no
            // signature, and anything else is a plain approval.
            if (posResponse.Decision == "R")
            {
                rf.WriteLine(null, ResourceStrings.Transaction_Declined.ToUpper());
            }
            else if (posResponse.ErrorCode == "3021")
            {
                rf.WriteLine(null, ResourceStrings.Offline_Approved);
                rf.WriteBlankLine();
                // The merchant copy gets the blank line to sign on; the customer copy gets text
                // saying a signature was given instead.
                if (type == 1)
                {
                    if (SignatureLineDisplay)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteLine(ResourceStrings.Signature + ": ____________________");
                    }
                }
                else if (SignatureLineDisplay)
                {
                    rf.WriteLine(null, ResourceStrings.Offline_Approved_with_Signature);
                }
            }
            else if (posResponse.CVMMethod == "Verified by PIN")
            {
                rf.WriteLine(null, ResourceStrings.Approved_With_PIN);
            }
            else
            {
                rf.WriteLine(null, ResourceStrings.Approved.ToUpper());
                rf.WriteBlankLine();
                if (type == 1)
                {
                    if (SignatureLineDisplay)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteLine(ResourceStrings.Signature + ": ____________________");
                    }
                }
                else if (SignatureLineDisplay)
                {
                    rf.WriteLine(null, ResourceStrings.Approved_With_Signature);
                }
            }

            // Footers are printed only on copies that have a signature area.
            if (SignatureLineDisplay)
            {
                rf.WriteBlankLine();
                rf.WriteBlankLine();

                rf.WriteConditionalLine(null, this.Footer);

                rf.WriteConditionalLine(null, this.Footer2);
            }
            else
            {
                rf.WriteLine(ResourceStrings.Amount.ToUpper(), null, String.Format("$ {0:0.00}   ", posResponse.ApprovedAmount));
            }
            // Each copy ends with the configured page terminator.
            rf.WriteLine(this.PageTerminator);
        }

        /// <summary>
        /// Non-numeric or missing settings fall back to a margin of 0 and a width of 40. The
        /// formatter receives the width with the margin added, so a margin of 2 and a width of 40
        /// pass 42 and 2. The line ending defaults to a newline only when the setting is missing.
        /// </summary>
        private ReceiptFormatter GetReceiptFormatter()
        {
            int pageMargin;
            if (!Int32.TryParse(this.PageMargin, out pageMargin))
                pageMargin = 0;

            int pageWidth;
            if (!Int32.TryParse(this.PageWidth, out pageWidth))
                pageWidth = 40;

            int leftMargin = pageMargin;
            int printWidth = pageWidth;

            string eol = this.LineTerminator ?? "\n";

            var result = new ReceiptFormatter { EOL = eol };
            result.SetPrintWidth(printWidth + leftMargin, leftMargin, 0);

            return result;
        }
    }
}
