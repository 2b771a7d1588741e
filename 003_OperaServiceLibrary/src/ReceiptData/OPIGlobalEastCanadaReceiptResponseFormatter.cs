/*
 * Builds the printable receipt text for an OPI card transaction from the OPI request, the OPI
 * response and the POS response. The constructor reads the merchant header, page layout and
 * feature switches from app settings on every construction. It also sets a process-wide issuer-ID
 * flag the first time it finds it unset. PopulateReceiptData switches the thread culture to the
 * response language with a "-CA" region and sizes a ReceiptFormatter from the layout settings. It
 * then writes one grouped hotel receipt or, through GetPrintDataBody, a merchant copy followed by
 * a customer copy, and restores the caller's culture afterwards. GlobalControlData turns the host
 * control data string into the response, sequence and trace numbers that the receipt lines print.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using MsrLib.Logging;
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.ReceiptData
{
    /// <summary>
    /// Only PopulateReceiptData is overridden, and it returns the whole receipt as one string with
    /// the configured line terminator between lines.
    /// </summary>
    class OPIGlobalEastCanadaReceiptResponseFormatter : OPIReceiptResponseFormatterBase
    {
        /// <summary>
        /// Static, so one lock is shared by every instance; it guards the first assignment of the
        /// static OpiTokenResponseCardInfo.OPIIssuerIDSpecified flag.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// These header and footer strings are raw app settings and stay null when their key is
        /// absent.
        /// </summary>
        public string MerchantNameShort { get; set; }
        public string MerchantName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Footer { get; set; }
        public string Footer2 { get; set; }
        /// <summary>
        /// A null value falls back to "\n" in GetReceiptFormatter, but an empty string is kept as
        /// it is.
        /// </summary>
        public string LineTerminator { get; set; }
        /// <summary>
        /// Written once at the end of each retail copy, so it separates the merchant copy from the
        /// customer copy.
        /// </summary>
        public string PageTerminator { get; set; }
        /// <summary>
        /// These are kept as strings and parsed only in GetReceiptFormatter, where a missing or
        /// non-numeric value becomes 40 columns and a 0 margin.
        /// </summary>
        public string PageWidth { get; set; }
        public string PageMargin { get; set; }
        public string OpiDccEnabled { get; set; }
        public string OpiTokenType { get; set; }
        /// <summary>
        /// When this is non-null it replaces opiRequest.SiteId as the Merchant ID on both layouts,
        /// and because ?? tests only for null, an empty setting still overrides.
        /// </summary>
        public string OpiStoreIdOverride { get; set; }
        public string OpiClientEnvironmentOverride { get; set; }
        public string DisplayEmptyCardInfo { get; set; }
        /// <summary>
        /// Null when the setting is missing or unparsable, otherwise the parsed decimal.
        /// </summary>
        private decimal? OpiZeroRoomRateOverride { get; set; }
        public bool OPISupportFakeDetokenization { get; set; }
        /// <summary>
        /// When this is true and a non-zero tip is present, the retail copies add Subtotal and Tip
        /// lines above the Amount line.
        /// </summary>
        public bool OPITipAmountOnVoucher { get; set; }

        /// <summary>
        /// Supplies the hotel pretty-print switch and the two signature-line switches that
        /// GetPrintDataBody combines.
        /// </summary>
        protected readonly OPIReceiptSettings _receiptSettings = new OPIReceiptSettings();

        private CardDataBlock cdb { get; set; }

        /// <summary>
        /// Used here only to trace a failed culture lookup.
        /// </summary>
        private Logger logger { get; set; }

        public OPIGlobalEastCanadaReceiptResponseFormatter(HttpRequestContext context, Logger logger)
            : base(context)
        {
            this.logger = logger;
            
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
            decimal rateOverride;

            // The value is parsed with the invariant culture, so "0.50" means half a unit whatever
            // the server locale, while an empty or non-numeric value leaves the override null.
            if (decimal.TryParse(ConfigurationManager.AppSettings["OpiZeroRoomRateOverride"], NumberStyles.Any, CultureInfo.InvariantCulture, out rateOverride))
            {
                OpiZeroRoomRateOverride = rateOverride;
            }
            else
                OpiZeroRoomRateOverride = null;

            // Obtain override setting for OPI master switch for whether to make a call to the tokenizer.
            OPISupportFakeDetokenization = ConfigurationManagerEx.GetBooleanSetting("OPISupportFakeDetokenization", false);
            OPITipAmountOnVoucher = ConfigurationManagerEx.GetBooleanSetting("OPITipAmountOnVoucher", false);

            // The static flag is filled from settings only while it is still null, so later
            // instances skip both the lock and the settings read.
            if (OpiTokenResponseCardInfo.OPIIssuerIDSpecified == null)
            {
                lock (lockObject)
                {
                    bool OPIIssuerIDSpecified;
                    // Read Setting
                    if (!bool.TryParse(ConfigurationManager.AppSettings["OPITokenIssuerIDSpecified"], out OPIIssuerIDSpecified))
                    {
                        OPIIssuerIDSpecified = false;
                    }
                    OpiTokenResponseCardInfo.OPIIssuerIDSpecified = OPIIssuerIDSpecified;


                }
            }
        }

        #region GlobalControlData

        /// <summary>
        /// Holds the values pulled from the host control data, and each field starts as "" so the
        /// receipt prints an empty value rather than failing when a field is missing.
        /// </summary>
        public class GlobalControlData
        {
            private static readonly char[] pipe_array = { '|' };
            private static readonly char[] comma_array = { ',' };

            public string BankResponseCode = "";
            public string NewSequenceNumber = "";
            public string TraceNumber = "";

            /// <summary>
            /// Example: "GPEH,A1,77" gives BankResponseCode "A1" and NewSequenceNumber "77", and
            /// "CPCH:TP,x,y,456" gives TraceNumber "456". Any other first token, or a null or empty
            /// input, returns all fields empty.
            /// </summary>
            public static GlobalControlData Parse(string s)
            {
                var parsed = new GlobalControlData();

                if (string.IsNullOrEmpty(s))
                    return parsed;

                // Split always returns at least one element, so parts[0] is safe, and the first
                // token must match a case label exactly, colon included.
                var parts = s.Split(comma_array);

                switch (parts[0])
                {
                    case "GPEH":
                        if (parts.Length >= 2)
                            parsed.BankResponseCode = parts[1];
                        if (parts.Length >= 3)
                            parsed.NewSequenceNumber = parts[2];
                        break;

                    case "CPCH:TP":
                        if (parts.Length >= 4)
                            parsed.TraceNumber = parts[3];
                        break;
                }

                return parsed;
            }
        }

        #endregion GlobalControlData

        /// <summary>
        /// On the retail path, each field that is written with Write2Col is printed twice in the
        /// returned string, once per copy.
        /// </summary>
        public override string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            // The cultures are saved before any change so that the finally block can hand the
            // thread back exactly as it came in.
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            var currentUICulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // A language such as "fr" becomes "fr-CA", which changes the resource strings and
                // also how numbers are formatted, so an amount of 12.5 prints as "12,50". An
                // unknown code throws CultureNotFoundException, which is only traced, and the
                // receipt is then built in the culture the thread already had.
                if (posResponse.Language != null)
                {
                    var ci = CultureInfo.GetCultureInfo($"{posResponse.Language}-CA");
                    Thread.CurrentThread.CurrentCulture = ci;
                    Thread.CurrentThread.CurrentUICulture = ci;
                }
            }
            catch (CultureNotFoundException e)
            {
                logger.LogMessage(MsrLogLevel.Trace, "Error with culture: {0}", e);

            }

            ReceiptFormatter rf;
            try
          {
                rf = GetReceiptFormatter();

                // An empty ResponseCardDataString skips the card data lookup entirely and gives
                // all-empty control data.
                var controlData =
                    String.IsNullOrEmpty(posResponse.ResponseCardDataString) ? GlobalControlData.Parse(string.Empty) :
                    GlobalControlData.Parse(posResponse.ResponseCardData[CardDataField.hostControlData]);

                // The card type is computed once and shared by both layouts and both retail
                // copies.
                string cardType = GetCardType(posResponse);

                // hotel
                if (opiRequest.IndustryCode == "1")
                {
                    var prettyPrint = _receiptSettings.HotelReceiptPrettyPrint;

                    #region Information Section

                    // The header group is written with the configured strings as they are, and
                    // each later group is laid out with the same prettyPrint setting.
                    rf.WriteGroup(prettyPrint, new string[]
                    {
                        MerchantNameShort,
                        MerchantName,
                        Address1,
                        Address2,
                        ResourceStrings.Merchant_ID + ": " + (OpiStoreIdOverride ?? opiRequest.SiteId),
                        ResourceStrings.Terminal_ID + ": " + opiRequest.WSNo
                    });

                    #endregion Information Section

                    #region Transaction Section

                    // The initial in brackets is the credit one for card types "credit" and
                    // "token" and the debit one for anything else. The expiry date is always
                    // masked. The transaction type is looked up as a resource under its enum name
                    // and falls back to that name when no resource exists.
                    rf.WriteGroup(prettyPrint, new string[]
                    {
                        ResourceStrings.Card_No + ": " + posResponse.MaskedLastFour + "(" + (posResponse.CardType == "credit" || posResponse.CardType == "token" ? ResourceStrings.Credit_Initial : ResourceStrings.Debit_Initial) + ")",
                        ResourceStrings.Expiry_Date + ": XX/XX",
                        ResourceStrings.Card_Type + ": " + cardType,
                        ResourceStrings.Trans_Type + ": " + (ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString()) ?? opiRequest.TransType.ToString()),
                    });

                    // When there is no ReconciliationId, an empty string takes the place of the
                    // Trans Id entry in the group. The amount is formatted with the thread culture
                    // set above.
                    rf.WriteGroup(prettyPrint, new string[]
                    {
                        ResourceStrings.Trans_Time + ": " + opiRequest.TransDateTime,
                        ResourceStrings.RRN.ToUpper() + ": " + opiResponse.RRN,
                        ResourceStrings.Auth_Code + ": " + posResponse.ApprovalCode,
                        (String.IsNullOrEmpty(posResponse.ReconciliationId) ? String.Empty : ResourceStrings.Trans_Id + ": " + posResponse.ReconciliationId),

                        ResourceStrings.Amount.ToUpper() + ": $ " + String.Format("{0:0.00}", posResponse.ApprovedAmount),
                    });

                    // Chip entry modes "icc" and "ricc" add the application label and AID; other
                    // entry modes print neither.
                    if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                    {
                        rf.WriteGroup(prettyPrint, new[]
                                    {
                                        ResourceStrings.App_Label + ": " + posResponse.Tag50,
                                        ResourceStrings.AID.ToUpper() + ": " + posResponse.emvAID
                                    });
                    }

                    // This group appears only when Tag50 is exactly "Interac", and its trace
                    // number and response code come from the parsed control data, so they may be
                    // empty.
                    if (posResponse.Tag50 == "Interac")
                    {
                        rf.WriteGroup(prettyPrint, new[]
                                    {
                                        ResourceStrings.Account_Type.ToUpper() + ": " + posResponse.AccountType,
                                        ResourceStrings.Sequence_Number.ToUpper() + ": " + posResponse.Tag5F34,
                                        ResourceStrings.Trace_Number.ToUpper() + ": " + controlData.TraceNumber,
                                        ResourceStrings.Response_Code.ToUpper() + ": " + controlData.BankResponseCode,

                                    });
                    }

                    // FormatDccInfo fills the three out strings. The rate line reads "1 <current
                    // region currency code> = rate", and the disclaimer follows the group as a
                    // separate plain line.
                    if (posResponse.DCCAccepted)
                    {
                        string foreignCurrencyAmount;
                        string foreignCurrencyExchangeRate;
                        string foreignCurrencyMarginPercentage;
                        ReceiptUtil.FormatDccInfo(
                            posResponse.ForeignAmount,
                            posResponse.ForeignCurrencyAlpha,
                            posResponse.ForeignCurrencyScale,
                            posResponse.ExchangeRate,
                            posResponse.Margin,
                            out foreignCurrencyAmount,
                            out foreignCurrencyExchangeRate,
                            out foreignCurrencyMarginPercentage
                        );
                        rf.WriteGroup(prettyPrint, new string[]
                        {
                            ResourceStrings.Exchange_Rate + ": 1 " + RegionInfo.CurrentRegion.ISOCurrencySymbol + " = " + foreignCurrencyExchangeRate,
                            ResourceStrings.Rate_includes + " " + foreignCurrencyMarginPercentage + "% " + ResourceStrings.Margin,
                            ResourceStrings.Transaction_Currency + ": " + foreignCurrencyAmount
                        });
                        rf.WriteLine(posResponse.DCCDisclaimer);
                    }

                    #endregion Transaction Section
                }
                else // retail
                {
                    // Both copies go into the same formatter, merchant copy (1) first, and each
                    // ends with PageTerminator, so the returned text holds both copies.
                    GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 1);
                    GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 2);
                }
            }
            finally
            {
                // The saved cultures are put back even when building the receipt throws.
                if (currentCulture != null)
                {
                    Thread.CurrentThread.CurrentCulture = currentCulture;
                }
                if (currentUICulture != null)
                {
                    Thread.CurrentThread.CurrentUICulture = currentUICulture;
                }
            }

            return rf?.ToString();
        }

        /// <summary>
        /// Writes one full retail copy. Type 1 is the merchant copy, and any other value is treated
        /// as the customer copy.
        /// </summary>
        private void GetPrintDataBody(ReceiptFormatter rf, OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse, string cardType, int type)
        {
            // For a refund, the signature line needs both PrintRefundSignatureLine and
            // PrintSignatureLine; for any other type, PrintSignatureLine alone decides. Example: a
            // refund with PrintRefundSignatureLine false gets no signature line whatever
            // PrintSignatureLine says.
            var sigLine = opiRequest.TransType != TransType.Refund || _receiptSettings.PrintRefundSignatureLine ? (_receiptSettings.PrintSignatureLine ? true : false) : false;
            // This is parsed again for each copy, the same way PopulateReceiptData does it.
            var controlData =
                String.IsNullOrEmpty(posResponse.ResponseCardDataString) ? GlobalControlData.Parse(string.Empty) :
                GlobalControlData.Parse(posResponse.ResponseCardData[CardDataField.hostControlData]);

            rf.WriteConditionalLine(null, MerchantNameShort);
            rf.WriteConditionalLine(null, MerchantName);
            rf.WriteConditionalLine(null, Address1);
            rf.WriteConditionalLine(null, Address2);

            if (type == 1)
            {
                // type 1, which is the merchant receipt, has the signature line
                rf.WriteLine(null, ResourceStrings.Merchant_Copy);
            }
            else
            {
                rf.WriteLine(null, ResourceStrings.Customer_Copy);
            }
            rf.WriteBlankLine();

            // The Merchant ID uses the same store-ID override as the hotel layout.
            rf.Write2Col(ResourceStrings.Merchant_ID, OpiStoreIdOverride ?? opiRequest.SiteId);
            rf.Write2Col(ResourceStrings.Terminal_ID, opiRequest.WSNo);
            rf.Write2Col(ResourceStrings.Check_No, opiRequest.GuestNo);
            rf.Write2Col(ResourceStrings.Table_No, opiRequest.ChargeInfo);
            rf.Write2Col(ResourceStrings.Server, opiRequest.Operator);

            rf.Write2Col(ResourceStrings.Card_No, posResponse.MaskedLastFour);
            rf.Write2Col(ResourceStrings.Expiry_Date, "**/**");
            rf.Write2Col(ResourceStrings.Card_Type, cardType);
            rf.Write2Col(ResourceStrings.Trans_Type, ResourceStrings.ResourceManager.GetString(opiRequest.TransType.ToString()) ?? opiRequest.TransType.ToString());
            rf.Write2Col(ResourceStrings.Trans_Time, opiRequest.TransDateTime.ToString());

            rf.Write2Col(ResourceStrings.RRN.ToUpper(), opiResponse.RRN);
            rf.Write2Col(ResourceStrings.Entry_Mode, GetCardEntryString(posResponse));
            rf.Write2Col(ResourceStrings.Auth_Code, posResponse.ApprovalCode);

            if (!String.IsNullOrEmpty(posResponse.ReconciliationId))
            {
                rf.Write2Col(ResourceStrings.Trans_Id, posResponse.ReconciliationId);
            }

            // Unlike the hotel layout, the retail copy prints the bank response code for every
            // card, not only for Interac.
            rf.Write2Col(ResourceStrings.Response_Code.ToUpper(), controlData.BankResponseCode);

            // Chip entry adds the full set of EMV values shown under their upper-cased labels.
            if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
            {
                rf.Write2Col(ResourceStrings.App_Label, posResponse.Tag50);
                rf.Write2Col(ResourceStrings.AID.ToUpper(), posResponse.emvAID);
                rf.Write2Col(ResourceStrings.ARC.ToUpper(), posResponse.emvARC);
                rf.Write2Col(ResourceStrings.TVR.ToUpper(), posResponse.emvTVR);
                rf.Write2Col(ResourceStrings.TSI.ToUpper(), posResponse.emvTSI);
                rf.Write2Col(ResourceStrings.IAD.ToUpper(), posResponse.emvIAD);
            }

            if (posResponse.Tag50 == "Interac")
            {
                rf.Write2Col(ResourceStrings.Account_Type.ToUpper(), posResponse.AccountType);
                rf.Write2Col(ResourceStrings.Sequence_Number.ToUpper(), posResponse.Tag5F34);
                rf.Write2Col(ResourceStrings.Trace_Number.ToUpper(), controlData.TraceNumber);
            }

            rf.WriteBlankLine();

            // The same DCC data as in the hotel layout, written here as plain lines instead of a
            // group.
            if (posResponse.DCCAccepted)
            {
                string foreignCurrencyAmount;
                string foreignCurrencyExchangeRate;
                string foreignCurrencyMarginPercentage;
                ReceiptUtil.FormatDccInfo(
                    posResponse.ForeignAmount,
                    posResponse.ForeignCurrencyAlpha,
                    posResponse.ForeignCurrencyScale,
                    posResponse.ExchangeRate,
                    posResponse.Margin,
                    out foreignCurrencyAmount,
                    out foreignCurrencyExchangeRate,
                    out foreignCurrencyMarginPercentage
                );
                rf.WriteLine(ResourceStrings.Exchange_Rate + ": 1 " + RegionInfo.CurrentRegion.ISOCurrencySymbol + " = " + foreignCurrencyExchangeRate);
                rf.WriteLine(ResourceStrings.Rate_includes + " " + foreignCurrencyMarginPercentage + "% " + ResourceStrings.Margin);
                rf.WriteLine(ResourceStrings.Transaction_Currency + ": " + foreignCurrencyAmount);
                rf.WriteLine(posResponse.DCCDisclaimer);
            }

            // With a signature line the amount block comes before the approval text, and without
            // one it comes after it. Example tip: approved 55.00 with tip 5.00 prints Subtotal
            // 50.00, Tip 5.00 and Amount 55.00, each followed by three spaces.
            if (sigLine)
            {
                if (OPITipAmountOnVoucher && posResponse.TipAmount != null && posResponse.TipAmount != 0.00m)
                {
                    rf.WriteLine(ResourceStrings.Subtotal.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.ApprovedAmount - posResponse.TipAmount));
                    rf.WriteLine(ResourceStrings.Tip.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.TipAmount));

                }

                rf.WriteLine(ResourceStrings.Amount.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.ApprovedAmount));
                rf.WriteBlankLine();
                rf.WriteBlankLine();
            }


            // The order of the checks matters: a decision of "R" prints declined whatever the
            // error code says, then error code "3021" prints offline approved, then PIN
            // verification prints approved with PIN with no signature area, and everything else
            // prints approved.
            if (posResponse.Decision == "R")
            {
                rf.WriteLine(null, ResourceStrings.Transaction_Declined.ToUpper());
            }
            else if (posResponse.ErrorCode == "3021")
            {
                rf.WriteLine(null, ResourceStrings.Offline_Approved);
                rf.WriteBlankLine();
                // Only the merchant copy gets blank space and a signature line to sign on; the
                // customer copy gets a printed note instead.
                if (type == 1)
                {
                    if (sigLine)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteSignatureLine();
                    }
                }
                else if (sigLine)
                    rf.WriteLine(null, ResourceStrings.Offline_Approved_with_Signature);
            }

            else if (posResponse.CVMMethod == "Verified by PIN")
            {
                rf.WriteLine(null, ResourceStrings.Approved_With_PIN);
            }
            else
            {
                rf.WriteLine(null, ResourceStrings.Approved.ToUpper());
                rf.WriteBlankLine();
                // The same split as the offline branch: the merchant copy gets a signature line,
                // and the customer copy gets the signature note.
                if (type == 1)
                {
                    if (sigLine)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteSignatureLine();
                    }
                }
                else if (sigLine)
                    rf.WriteLine(null, ResourceStrings.Approved_With_Signature);
            }

            // The footers are printed only on copies that have a signature line.
            if (sigLine)
            {
                rf.WriteBlankLine();
                rf.WriteBlankLine();
                rf.WriteConditionalLine(null, Footer);
                rf.WriteConditionalLine(null, Footer2);

            }

            else
            {
                if (OPITipAmountOnVoucher && posResponse.TipAmount != null && posResponse.TipAmount != 0.00m)
                {
                    rf.WriteLine(ResourceStrings.Subtotal.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.ApprovedAmount - posResponse.TipAmount));
                    rf.WriteLine(ResourceStrings.Tip.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.TipAmount));
                }

                rf.WriteLine(ResourceStrings.Amount.ToUpper(), null, "$ " + string.Format("{0:0.00}   ", posResponse.ApprovedAmount));
            }
            // The terminator is written as a raw line, so a null or empty setting still produces a
            // line.
            rf.WriteLine(PageTerminator);
        }

        /// <summary>
        /// Builds a fresh formatter for each receipt, so nothing is carried over from one call to
        /// the next.
        /// </summary>
        private ReceiptFormatter GetReceiptFormatter()
        {
            int marginInt;
            if (!Int32.TryParse(PageMargin, out marginInt))
                marginInt = 0;

            int pageWidthInt;
            if (!Int32.TryParse(PageWidth, out pageWidthInt))
                pageWidthInt = 40;

            var leftMargin = marginInt;
            var pageWidth = pageWidthInt;
            // Convert.ToString of a string returns that same reference, so only a null setting
            // falls back to "\n".
            var eol = Convert.ToString(LineTerminator) ?? "\n";

            var rfmt = new ReceiptFormatter()
            {
                EOL = eol,
            };
            // The margin is added to the width, so the printable text keeps its full width.
            // Example: pageWidth 40 with pageMargin 2 calls SetPrintWidth(42, 2, 0).
            rfmt.SetPrintWidth(pageWidth + leftMargin, leftMargin, 0);

            return rfmt;
        }
    }
}
