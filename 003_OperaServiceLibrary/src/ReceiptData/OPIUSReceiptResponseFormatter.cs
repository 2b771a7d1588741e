/*
 * Builds the text of a US-layout OPI card receipt from the request, the OPI response and the
 * payment response. Merchant details, page layout and feature switches come from application
 * settings read in the constructor. GetReceiptFormatter turns the width and margin settings into a
 * ReceiptFormatter, and PopulateReceiptData fills it. When the request's industry code is "1", one
 * compact grouped receipt is written; otherwise GetPrintDataBody runs twice, writing a merchant
 * copy and then a customer copy, and each copy ends with the page terminator. GlobalControlData
 * pulls the bank response code out of the response card data for those copies.
 */
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Text;

namespace OperaServiceLibrary.ReceiptData
{
    internal class OPIUSReceiptResponseFormatter : OPIReceiptResponseFormatterBase
    {
        private InputBase _ib;
        private Dictionary<string, string> toolTips;
        private HttpRequestContext context => _ib.context;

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
        public string OpiStoreIdOverride { get; set; }
        public string OpiClientEnvironmentOverride { get; set; }
        public string DisplayEmptyCardInfo { get; set; }
        private decimal? OpiZeroRoomRateOverride { get; set; }
        public bool OPISupportFakeDetokenization { get; set; }
        public bool OPITipAmountOnVoucher { get; set; }

        private CardDataBlock cdb { get; set; }

        protected readonly OPIReceiptSettings _receiptSettings = new OPIReceiptSettings();
        private static readonly object lockObject = new object();

        /// <summary>
        /// Every instance rereads all settings, so each formatter reflects the configuration at the
        /// time it is created. A missing store id override stays null, and the receipt then falls
        /// back to the request's SiteId.
        /// </summary>
        public OPIUSReceiptResponseFormatter(HttpRequestContext context)
            : base(context)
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
            // Parsed with the invariant culture and any number style, so "0.00" or "1,000.50"
            // parse the same on any server culture. A missing or unparsable value leaves the
            // override null.
            decimal zroSetting;
            if (decimal.TryParse(ConfigurationManager.AppSettings["OpiZeroRoomRateOverride"], NumberStyles.Any, CultureInfo.InvariantCulture, out zroSetting))
            {
                OpiZeroRoomRateOverride = zroSetting;
            }
            else
            {
                OpiZeroRoomRateOverride = null;
            }
            OPISupportFakeDetokenization = ConfigurationManagerEx.GetBooleanSetting("OPISupportFakeDetokenization", false);
            OPITipAmountOnVoucher = ConfigurationManagerEx.GetBooleanSetting("OPITipAmountOnVoucher", false);
            // OPIIssuerIDSpecified is static and shared by the whole process. It is set only by a
            // formatter that finds it unset, and a missing or non-boolean setting stores false.
            if (!OpiTokenResponseCardInfo.OPIIssuerIDSpecified.HasValue)
            {
                lock (lockObject)
                {
                    if (!bool.TryParse(ConfigurationManager.AppSettings["OPITokenIssuerIDSpecified"], out bool value))
                    {
                        value = false;
                    }
                    OpiTokenResponseCardInfo.OPIIssuerIDSpecified = value;
                }
            }
        }

        /// <summary>
        /// Holds values split out of the host control data string. Every field starts as an empty
        /// string, so empty or unrecognised input yields empty values rather than null.
        /// </summary>
        public class GlobalControlData
        {
            static readonly char[] pipe_array = { '|' };
            static readonly char[] comma_array = { ',' };

            public string BankResponseCode = "";
            public string NewSequenceNumber = "";
            public string TraceNumber = "";

            public static GlobalControlData Parse(string s)
            {
                GlobalControlData gcd = new GlobalControlData();

                if (string.IsNullOrEmpty(s))
                    return gcd;

                // The first comma-separated item picks the format. "GPEH,05,0012" gives
                // BankResponseCode "05" and NewSequenceNumber "0012", and "CPCH:TP,a,b,991" gives
                // TraceNumber "991". Any other prefix returns every field empty, and missing later
                // items leave their fields empty.
                string[] srr1 = s.Split(comma_array);

                switch (srr1[0])
                {
                    case "GPEH":
                        if (srr1.Length >= 2)
                            gcd.BankResponseCode = srr1[1];
                        if (srr1.Length >= 3)
                            gcd.NewSequenceNumber = srr1[2];
                        break;
                    case "CPCH:TP":
                        if (srr1.Length >= 4)
                            gcd.TraceNumber = srr1[3];
                        break;
                    default:
                        break;
                }
                return gcd;
            }
        }

        /// <summary>
        /// Returns the whole receipt as one string. Industry code "1" gets a single grouped receipt
        /// with no copies, signature handling or page terminator; any other code gets two full
        /// copies.
        /// </summary>
        public override string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            ReceiptFormatter rf = GetReceiptFormatter();
            string cardType = GetCardType(posResponse);

            if (opiRequest.IndustryCode == "1")
            {
                // One setting governs the pretty flag passed to every group of the grouped
                // receipt.
                bool pretty = _receiptSettings.HotelReceiptPrettyPrint;

                rf.WriteGroup(pretty,
                    MerchantNameShort,
                    MerchantName,
                    Address1,
                    Address2,
                    $"{ResourceStrings.Merchant_ID}: {OpiStoreIdOverride ?? opiRequest.SiteId}",
                    $"{ResourceStrings.Terminal_ID}: {opiRequest.WSNo}"
                    );
                // The initial after the masked number is the credit one for "credit" and "token"
                // card types and the debit one for any other value. The transaction type prints
                // through its resource string when one exists, otherwise as the enum name.
                rf.WriteGroup(pretty,
                    $"{ResourceStrings.Card_No}: {posResponse.MaskedLastFour}({(posResponse.CardType == "credit" || posResponse.CardType == "token" ? ResourceStrings.Credit_Initial : ResourceStrings.Debit_Initial)})",
                    $"{ResourceStrings.Expiry_Date}: XX/XX",
                    $"{ResourceStrings.Card_Type}: {cardType}",
                    $"{ResourceStrings.Trans_Type}: {ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString()) ?? opiRequest.TransType.ToString()}"
                    );
                // When there is no reconciliation id, the transaction-id item is an empty string
                // rather than being dropped from the group. The amount has two decimals, so 12.5
                // prints as "$ 12.50".
                rf.WriteGroup(pretty,
                    $"{ResourceStrings.Trans_Time}: {opiRequest.TransDateTime}",
                    $"{ResourceStrings.RRN.ToUpper()}: {opiResponse.RRN}",
                    $"{ResourceStrings.Auth_Code}: {posResponse.ApprovalCode}",
                    $"{(string.IsNullOrEmpty(posResponse.ReconciliationId) ? String.Empty : $"{ResourceStrings.Trans_Id}: {posResponse.ReconciliationId}")}",
                    $"{ResourceStrings.Amount.ToUpper()}: $ " + string.Format("{0:0.00}", posResponse.ApprovedAmount)
                    );
                // The EMV application label and AID are added only for the chip entry modes "icc"
                // and "ricc".
                if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                {
                    rf.WriteGroup(pretty,
                        $"{ResourceStrings.App_Label}: {posResponse.Tag50}",
                        $"{ResourceStrings.AID.ToUpper()}: {posResponse.emvAID}"
                    );
                }
                if (posResponse.DCCAccepted)
                {
                    // The exchange-rate line takes its base currency from the server's current
                    // region, so its text depends on the host's regional settings.
                    ReceiptUtil.FormatDccInfo(posResponse.ForeignAmount, posResponse.ForeignCurrencyAlpha, posResponse.ForeignCurrencyScale, posResponse.ExchangeRate, posResponse.Margin, out var currencyAmount, out var exchangeRate, out var margin);
                    rf.WriteGroup(pretty,
                        $"{ResourceStrings.Exchange_Rate}: 1 {RegionInfo.CurrentRegion.ISOCurrencySymbol} = {exchangeRate}",
                        $"{ResourceStrings.Rate_includes} {margin}% {ResourceStrings.Margin}",
                        $"{ResourceStrings.Transaction_Currency}: {currencyAmount}"
                        );

                    rf.WriteLine(posResponse.DCCDisclaimer);
                }
            }
            else
            {
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 1);
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 2);
            }

            return rf.ToString();
        }

        private void GetPrintDataBody(ReceiptFormatter rf, OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse, string cardType, int type)
        {
            // With no response card data, parsing an empty string gives an empty bank response
            // code; otherwise the host control data field is parsed.
            GlobalControlData gcd = string.IsNullOrEmpty(posResponse.ResponseCardDataString) ? GlobalControlData.Parse("") : GlobalControlData.Parse(posResponse.ResponseCardData[CardDataField.hostControlData]);
            // True when PrintSignatureLine is set, except for refunds while
            // PrintRefundSignatureLine is off. A refund with PrintSignatureLine true and
            // PrintRefundSignatureLine false gives false, while a sale with PrintSignatureLine
            // true gives true.
            bool isSignatureRequired = (opiRequest.TransType == TransType.Refund && !_receiptSettings.PrintRefundSignatureLine) == false && _receiptSettings.PrintSignatureLine;

            rf.WriteConditionalLine(null, MerchantNameShort);
            rf.WriteConditionalLine(null, MerchantName);
            rf.WriteConditionalLine(null, Address1);
            rf.WriteConditionalLine(null, Address2);
            // Type 1 is the merchant copy and any other value the customer copy. The same value
            // later decides whether a signature line or a signature notice is printed.
            if (type == 1)
                rf.WriteLine(null, ResourceStrings.Merchant_Copy);
            else
                rf.WriteLine(null, ResourceStrings.Customer_Copy);
            rf.WriteBlankLine();

            rf.Write2Col(ResourceStrings.Merchant_ID, OpiStoreIdOverride ?? opiRequest.SiteId);
            rf.Write2Col(ResourceStrings.Terminal_ID, opiRequest.WSNo);
            rf.Write2Col(ResourceStrings.Card_No, posResponse.MaskedLastFour);
            rf.Write2Col(ResourceStrings.Expiry_Date, @"**/**");
            rf.Write2Col(ResourceStrings.Card_Type, cardType);
            rf.Write2Col(ResourceStrings.Trans_Type, $"{opiRequest.TransType}");
            rf.Write2Col(ResourceStrings.Trans_Time, $"{opiRequest.TransDateTime}");
            rf.Write2Col(ResourceStrings.RRN.ToUpper(), opiResponse.RRN);
            rf.Write2Col(ResourceStrings.Entry_Mode, GetCardEntryString(posResponse));

            rf.Write2Col(ResourceStrings.Auth_Code, posResponse.ApprovalCode);
            if (!string.IsNullOrEmpty(posResponse.ReconciliationId))
                rf.Write2Col(ResourceStrings.Trans_Id, posResponse.ReconciliationId);

            rf.Write2Col(ResourceStrings.Response_Code.ToUpper(), gcd.BankResponseCode);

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

            if (posResponse.DCCAccepted)
            {
                ReceiptUtil.FormatDccInfo(posResponse.ForeignAmount, posResponse.ForeignCurrencyAlpha, posResponse.ForeignCurrencyScale, posResponse.ExchangeRate, posResponse.Margin, out var currencyAmount, out var exchangeRate, out var margin);
                rf.WriteLine($"{ResourceStrings.Exchange_Rate}: 1 {RegionInfo.CurrentRegion.ISOCurrencySymbol} = {exchangeRate}");
                rf.WriteLine($"{ResourceStrings.Rate_includes} {margin}% {ResourceStrings.Margin}");
                rf.WriteLine($"{ResourceStrings.Transaction_Currency}: {currencyAmount}");
                rf.WriteLine(posResponse.DCCDisclaimer);
            }

            // When a signature is required, the amount block comes before the approval line so the
            // signature goes below it. Otherwise the amount block is written after the approval
            // line.
            if (isSignatureRequired)
            {
                // Printing the amount is required
                if (OPITipAmountOnVoucher && posResponse.TipAmount != null && posResponse.TipAmount != 0)
                {
                    rf.WriteLine($"{ResourceStrings.Subtotal.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount - posResponse.TipAmount)}");
                    rf.WriteLine($"{ResourceStrings.Tip.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.TipAmount)}");
                    rf.WriteLine($"{ResourceStrings.Total.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                }
                else if (OPITipAmountOnVoucher && (opiRequest.TransType == TransType.ManualAuthorization || opiRequest.TransType == TransType.PreAuthorization || opiRequest.TransType == TransType.TopupAuthorization))
                {
                    rf.WriteLine(null, $"{ResourceStrings.Subtotal.ToUpper()}", $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                    rf.WriteBlankLine();
                    rf.WriteLine(null, $"{ResourceStrings.Tip.ToUpper()}", "__________");
                    rf.WriteBlankLine();
                    rf.WriteLine(null, $"{ResourceStrings.Total.ToUpper()}", "__________");
                }
                else
                {
                    rf.WriteLine($"{ResourceStrings.Amount.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                }
                rf.WriteBlankLine();
                rf.WriteBlankLine();
            }

            // Authorization indication line
            if (posResponse.Decision == "R")
                rf.WriteLine(null, $"{ResourceStrings.Transaction_Declined.ToUpper()}");
            else if (posResponse.ErrorCode == "3021")
            {
                // Error code "3021" marks an offline approval. The merchant copy gets the
                // signature line and the customer copy a signature notice, each only when a
                // signature is required.
                rf.WriteLine(null, ResourceStrings.Offline_Approved);
                rf.WriteBlankLine();
                if (type == 1)
                {
                    if (isSignatureRequired)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteSignatureLine(null);
                    }
                }
                else
                {
                    if (isSignatureRequired)
                        rf.WriteLine(null, ResourceStrings.Offline_Approved_with_Signature);
                }
            }
            else if (posResponse.CVMMethod == "Verified by PIN")
            {
                // PIN-verified transactions get no signature line or notice on either copy, even
                // when isSignatureRequired is true.
                rf.WriteLine(null, ResourceStrings.Approved_With_PIN);
            }
            else
            {
                // Any response not declined, not offline and not PIN-verified prints as approved,
                // with the same signature rules as the offline case.
                rf.WriteLine(null, $"{ResourceStrings.Approved.ToUpper()}");
                rf.WriteBlankLine();
                if (type == 1)
                {
                    if (isSignatureRequired)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteSignatureLine(null);
                    }
                }
                else
                {
                    if (isSignatureRequired)
                        rf.WriteLine(null, ResourceStrings.Approved_With_Signature);
                }
            }

            // Footers print only on receipts with signature handling; without it, the amount block
            // is written here instead of above.
            if (isSignatureRequired)
            {
                rf.WriteBlankLine();
                rf.WriteBlankLine();
                rf.WriteConditionalLine(null, Footer);
                rf.WriteConditionalLine(null, Footer2);
            }
            else
            {
                if (OPITipAmountOnVoucher && posResponse.TipAmount != null && posResponse.TipAmount != 0)
                {
                    rf.WriteLine($"{ResourceStrings.Subtotal.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount - posResponse.TipAmount)}");
                    rf.WriteLine($"{ResourceStrings.Tip.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.TipAmount)}");
                    rf.WriteLine($"{ResourceStrings.Total.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                }
                else if (OPITipAmountOnVoucher && posResponse.TipAmount == null && (opiRequest.TransType == TransType.ManualAuthorization || opiRequest.TransType == TransType.PreAuthorization || opiRequest.TransType == TransType.TopupAuthorization))
                {
                    rf.WriteLine($"{ResourceStrings.Subtotal.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                    rf.WriteLine(null, $"{ResourceStrings.Tip.ToUpper()}", "__________");
                    rf.WriteLine(null, $"{ResourceStrings.Total.ToUpper()}", "__________");
                }
                else
                {
                    rf.WriteLine($"{ResourceStrings.Amount.ToUpper()}", null, $"$ {string.Format("{0:0.00}   ", posResponse.ApprovedAmount)}");
                }
            }

            // Written after each copy, so a two-copy receipt contains the terminator twice.
            rf.WriteRaw(PageTerminator);
        }

        /// <summary>
        /// Missing or non-numeric settings default to a margin of 0 and a width of 40. The
        /// formatter gets the margin added to the width, so margin 2 and width 40 give a total of
        /// 42 with 2 on the left. A null line terminator becomes "\n".
        /// </summary>
        private ReceiptFormatter GetReceiptFormatter()
        {
            int pageMargin;
            if (!int.TryParse(PageMargin, out pageMargin)) pageMargin = 0;
            int pageWidth;
            if (!int.TryParse(PageWidth, out pageWidth)) pageWidth = 40;

            int left = pageMargin;
            int right = pageWidth;

            var lt = LineTerminator ?? "\n";

            var rf = new ReceiptFormatter { EOL = lt };
            rf.SetPrintWidth(right + left, left, 0);

            return rf;
        }
    }
}
