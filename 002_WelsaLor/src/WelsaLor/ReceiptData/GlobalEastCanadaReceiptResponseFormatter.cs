/*
 * Builds the printed receipt text for card transactions. PopulateReceiptData screens a live
 * transaction by type, request kind and decision. It then copies fields from the POS request, POS
 * response, transaction response and parsed card data block into a private PaymentStateData.
 * GenerateReceiptText fills the same structure from a stored ReceiptData without any screening.
 * Both hand the state to GlobalNorthReceiptDataBuilder, which switches the thread culture so
 * localized resource strings are picked. The builder then writes header, card, amount, DCC, chip
 * and result sections into a ReceiptFormatter and restores the previous culture. The caller reads
 * the finished text through the formatter's ToString.
 */
using System;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using Atlas.Utilities;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// Implements both formatter interfaces over one shared builder, so live responses and stored
    /// receipt data produce the same layout.
    /// </summary>
    public class GlobalEastCanadaReceiptResponseFormatter : IReceiptResponseFormatter, IReceiptTextFormatter
    {
        /// <summary>
        /// Supplies issuer-name lookup, the ShowTiponReceipt switch, the DisplayPreAuthTransType
        /// switch and the merchant currency code used in the DCC exchange-rate line.
        /// </summary>
        protected readonly IReceiptSettings _receiptSettings;
        protected IMsrLogger _logger;

        public GlobalEastCanadaReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger)
        {
            _receiptSettings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Virtual so a subclass can change the default passed to the
        /// poi.DisplayCurrencyIsoCodeOnReceipt lookup; the same value is handed to the builder so
        /// both format amounts alike.
        /// </summary>
        public virtual bool DisplayCurrencyIsoCodeOnReceiptDefault
        {
            get { return false; }
        }

        /// <summary>
        /// Reads the configuration switch on every call rather than caching it, so a changed
        /// setting takes effect on the next receipt.
        /// </summary>
        public string FormatCurrency(decimal amount)
        {
            return ReceiptUtil.FormatCurrency(amount, ConfigurationManagerEx.GetBooleanSetting("poi.DisplayCurrencyIsoCodeOnReceipt", DisplayCurrencyIsoCodeOnReceiptDefault));
        }

        /// <summary>
        /// Sets prsp.ReceiptText only for the eligible cases below; on any early return ReceiptText
        /// is left exactly as it was.
        /// </summary>
        public void PopulateReceiptData(POSRequest preq,
                                        POSResponse prsp,
                                        TransactionRequest treq,
                                        TransactionResponse trsp)
        {
            // Print receipts for:
            //       Payment; Approved 
            switch (treq.TransactionType)
            {
                case TransactionType.Purchase:
                case TransactionType.Return:
                case TransactionType.Activate:
                case TransactionType.Reload:
                case TransactionType.Issue:
                case TransactionType.Cashout:
                case TransactionType.Inquiry:
                case TransactionType.Payment:
                    // Capture requests never get a receipt here, even for the listed transaction
                    // types.
                    if (preq.RequestType == POSRequestType.Capture)
                    {
                        return;
                    }

                    // A non-approved decision is skipped unless the chip declined it, so chip
                    // declines still reach the builder and print as declined or not completed.
                    // Example: Decision "D" with ChipDecline false returns with no receipt.
                    if (prsp.Decision != "A" && !trsp.ChipDecline)
                    {
                        return;
                    }

                    break;
                // Any transaction type not listed above, such as a void, produces no receipt text.
                default:
                    return;
            }

            // Falls back to an empty block when parsing yields null, so the indexer lookups below
            // still run.
            var cdb = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();

            // This is what we do for the Host Control Data.
            var hostControlData = cdb[CardDataField.hostControlData];

            // Card-level values are read from the card data block, while amounts and codes are
            // read from the request and response objects.
            var psd = new PaymentStateData();

            psd.Language = cdb[CardDataField.languageCode];

            psd.PaymentMode = treq.TransactionType == TransactionType.Return ? PaymentMode.Return : PaymentMode.Purchase;

            var freewayCardType = cdb[CardDataField.cardType];
            psd.CardType = freewayCardType;

            psd.PosSeqNum = cdb[CardDataField.debitSequenceNumber];

            psd.ChipMode = trsp.ChipData != null;
            psd.EntryMode = cdb[CardDataField.entryMode];
            psd.AccountType = cdb[CardDataField.accountType];
            // Scanned entries reuse the card type as the issuer and skip the configured issuer
            // lookup.
            if (psd.EntryMode == "scanned")
            {
                psd.CardIssuer = psd.CardType;
            }
            else
            {
                psd.CardIssuer = ReceiptUtil.GetIssuerName(_receiptSettings, psd.CardType,
                                                           trsp.MaskedCardNumber);
            }

            // For gift cards, trsp.MaskedCardNumber must be non-null because IndexOf is called on
            // it. When it uses x as the mask character, the receipt copy swaps each x or X for
            // '*'. Example: "604xxxxx1234" prints as "604*****1234".
            if (psd.CardIssuer == "GIFT")
            {
                if (trsp.MaskedCardNumber.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    psd.MaskedCardNumber = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, '*', 6, 4);
                    psd.MaskedForReceipt = trsp.MaskedCardNumber.Replace('X', '*').Replace('x', '*');
                }
                else
                {
                    psd.MaskedCardNumber = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, '*',
                                                                 0, 4);
                    psd.MaskedForReceipt = psd.MaskedCardNumber;
                }
            }
            else if (((!trsp.IsFromSynolix) && treq.Offline) ||
                   (!string.IsNullOrEmpty(preq.RequestId) && !string.IsNullOrEmpty(preq.MaskedCardNumber)))
            {
                // Taken for offline transactions not marked IsFromSynolix, or when the request
                // carries both a request id and a masked number. Card details then come from the
                // POS request, and the entry mode is forced to "keyed", overriding the card data
                // block value so the receipt shows keyed entry.
                psd.MaskedCardNumber = MaskUtil.GetMaskedPan(preq.MaskedCardNumber, '*', 6, 4);
                psd.MaskedForReceipt = MaskUtil.GetMaskedPan(preq.MaskedCardNumber, '*', 0, 4);
                psd.CardIssuer = preq.CardIssuer;
                psd.CardType = preq.CardIssuer;
                psd.EntryMode = "keyed";
            }
            else
            {
                // The response masked number is kept as-is for internal use, and only the receipt
                // copy is re-masked.
                psd.MaskedCardNumber = trsp.MaskedCardNumber;
                psd.MaskedForReceipt = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, '*', 0, 4);
            }

            // A non-sale mode leaves Captured false, which the builder prints as PRE-AUTH when
            // DisplayPreAuthTransType is on.
            psd.Captured = treq.TransactionMode == TransactionMode.SaleMode;
            psd.FallbackCode = cdb[CardDataField.fallbackReason];

            psd.ApprovalCode = trsp.ApprovalCode;

            // Amounts...

            psd.ApprovedAmount = trsp.ApprovedAmount;

            // Approved path: start from the approved total and peel off each breakdown component.
            // Example: approved 60.00, tip 5.00 with ShowTiponReceipt on, cashback 10.00 gives
            // TotalRequestedAmount 60.00 and OriginalAmount 45.00.
            if (prsp.Decision == "A") // If the transaction is approved then calculate the amount using the response *approved amount* value.
            {
                psd.TotalRequestedAmount = trsp.ApprovedAmount; 
                psd.OriginalAmount = trsp.ApprovedAmount;

                bool hasAmountBreakdown = false;

                // The tip is only split out when tips are shown on the receipt; otherwise it stays
                // inside the amount figures.
                if (_receiptSettings.ShowTiponReceipt)
                {
                    if (trsp.TipAmount.HasValue)
                    {
                        psd.OriginalAmount -= trsp.TipAmount.Value;
                        psd.TipAmount = trsp.TipAmount.GetValueOrDefault();
                        hasAmountBreakdown = true;
                    }
                }

                // Cashback and donation are split out only when positive; a zero value does not
                // count as a breakdown.
                if (trsp.CashBackAmount.HasValue)
                {
                    if (trsp.CashBackAmount.Value > 0)
                    {
                        psd.OriginalAmount -= trsp.CashBackAmount.Value;
                        psd.CashBackAmount = trsp.CashBackAmount.GetValueOrDefault();
                        hasAmountBreakdown = true;
                    }
                }

                if (trsp.DonationAmount.HasValue)
                {
                    if (trsp.DonationAmount.Value > 0)
                    {
                        psd.OriginalAmount -= trsp.DonationAmount.Value;
                        psd.DonationAmount = trsp.DonationAmount.GetValueOrDefault();
                        psd.DonationDisclaimer = trsp.DonationDisclaimer;
                        hasAmountBreakdown = true;
                    }
                }

                // If the response did not return any amount breakdown set the original amount
                // as the request transaction amount because this value is always >= than the approved amount
                if (!hasAmountBreakdown)
                {
                    // With no breakdown the approved total is replaced by the requested amount. A
                    // partial approval therefore still shows the full requested amount as the
                    // amount due.
                    psd.OriginalAmount = treq.TransactionAmount;
                }
            }
            else
            {
                // Non-approved (chip-decline) path starts from the requested amount. A response
                // extra the request did not carry is added to TotalRequestedAmount. One the
                // request already carried is subtracted from OriginalAmount, because it is inside
                // TransactionAmount. Example: request 50.00 with no tip and response tip 5.00
                // gives total 55.00 and original 50.00.
                psd.TotalRequestedAmount = treq.TransactionAmount;
                psd.OriginalAmount = treq.TransactionAmount;

                bool hasAmountBreakdown = false;

                if (!preq.TipAmount.HasValue && trsp.TipAmount.HasValue)
                {
                    if (trsp.TipAmount > 0)
                    {
                        psd.TotalRequestedAmount = treq.TransactionAmount + trsp.TipAmount.GetValueOrDefault();
                    }
                }

                if (_receiptSettings.ShowTiponReceipt)
                {
                    if (trsp.TipAmount.HasValue)
                    {
                        psd.TipAmount = trsp.TipAmount.GetValueOrDefault();

                        if (preq.TipAmount.HasValue)
                        {
                            psd.OriginalAmount -= trsp.TipAmount.Value;
                        }
                        hasAmountBreakdown = true;
                    }
                }

                // Same rule for cashback: only response-supplied cashback raises the requested
                // total.
                if (!preq.CashbackAmount.HasValue && trsp.CashBackAmount.HasValue)
                {
                    if (trsp.CashBackAmount > 0)
                    {
                        psd.TotalRequestedAmount += trsp.CashBackAmount.GetValueOrDefault();
                    }
                }

                if (trsp.CashBackAmount.HasValue)
                {
                    if (trsp.CashBackAmount.Value > 0)
                    {
                        psd.CashBackAmount = trsp.CashBackAmount.GetValueOrDefault();
                        if (preq.CashbackAmount.HasValue)
                        {
                            psd.OriginalAmount -= trsp.CashBackAmount.Value;
                        }
                        hasAmountBreakdown = true;
                    }
                }

                // Same rule for donations: only a positive response donation that the request
                // lacked raises the requested total.
                if (!preq.DonationAmount.HasValue && trsp.DonationAmount.HasValue)
                {
                    if (trsp.DonationAmount.Value > 0)
                    {
                        psd.TotalRequestedAmount += trsp.DonationAmount.GetValueOrDefault();
                    }
                }

                if (trsp.DonationAmount.HasValue)
                {
                    if (trsp.DonationAmount.Value > 0)
                    {
                        psd.DonationAmount = trsp.DonationAmount.GetValueOrDefault();
                        if (preq.DonationAmount.HasValue)
                        {
                            psd.OriginalAmount -= trsp.DonationAmount.Value;
                        }
                        hasAmountBreakdown = true;
                    }
                }

                // If the response did not return any amount breakdown set the original amount
                // as the request transaction amount because this value is always >= than the approved amount
                if (!hasAmountBreakdown)
                {
                    psd.OriginalAmount = treq.TransactionAmount;
                }
            }

            // The raw host control data string is parsed later by the builder to get the bank
            // response code.
            psd.HostControlData = hostControlData;

            psd.TerminalId = treq.TerminalId;

            psd.ReceiptChipData = trsp.ReceiptChipData;
            psd.ReceiptCheckNumber = treq.InvoiceNumber;

            psd.ReconciliationId = trsp.ReconciliationId;

            // "A" maps to Approved. "F", or an error code listed in LaneError.OFFLINEDECLINES,
            // maps to Available, which the builder prints as transaction not completed. Everything
            // else maps to Declined.
            if (prsp.Decision == "A")
            {
                psd.FinalResult = MsrOperationResult.Approved;
            }
            else if (prsp.Decision == "F" || LaneError.OFFLINEDECLINES.Contains(prsp.ErrorCode))
            {
                psd.FinalResult = MsrOperationResult.Available;
            }
            else
            {
                psd.FinalResult = MsrOperationResult.Declined;
            }

            psd.DccElected = trsp.DccElected;

            // DCC fields are copied only when DCC was elected; otherwise they stay null and the
            // builder skips the DCC section.
            if (psd.DccElected)
            {
                psd.DCCDisclaimer = trsp.DCCDisclaimer;

                psd.ExchangeRate = trsp.ExchangeRate;
                psd.ForeignAmount = trsp.ForeignAmount;
                psd.ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha;
                psd.ForeignCurrencyScale = trsp.ForeignCurrencyScale;
                psd.Margin = trsp.Margin;
            }

            // The request's culture takes precedence over the response's, and either is used only
            // when the card data block has no language code.
            psd.ReceiptCulture = preq.ReceiptCulture ?? prsp.ReceiptCulture;

            // The formatter is chosen from the request, filled by the builder, and then rendered
            // into the response's receipt text.
            var rf = ReceiptUtil.GetReceiptFormatter(preq);
            new GlobalNorthReceiptDataBuilder(DisplayCurrencyIsoCodeOnReceiptDefault).Build(_receiptSettings, psd, rf, _logger);
            prsp.ReceiptText = rf.ToString();
        }

        #region IReceiptTextFormatter Members

        /// <summary>
        /// Rebuilds receipt text from stored data with no type, capture or decision screening.
        /// rd.Cdb must be non-null because it is indexed directly. Amounts are not recomputed:
        /// TotalAmount is the amount due and the requested total is its sum with the extras.
        /// </summary>
        public string GenerateReceiptText(ReceiptFormatter rf, ReceiptData rd)
        {
            var psd = new PaymentStateData();

            psd.Language = rd.Language;
            psd.PaymentMode = rd.TransactionType == TransactionType.Return ? PaymentMode.Return : PaymentMode.Purchase;
            psd.CardType = rd.FreewayCardType;
            psd.CardIssuer = rd.CardIssuer;
            psd.PosSeqNum = rd.Cdb[CardDataField.debitSequenceNumber];
            psd.ChipMode = rd.ChipData != null;
            psd.EntryMode = rd.FreewayCardEntry;
            psd.AccountType = rd.Cdb[CardDataField.accountType];
            psd.MaskedCardNumber = rd.MaskedCard;
            psd.MaskedForReceipt = rd.MaskedCard;
            psd.Captured = rd.TransactionMode == TransactionMode.SaleMode;
            // Maps the fallback enum to the same "B" and "T" codes the builder checks for swiped
            // entries; any other mode gives an empty code.
            psd.FallbackCode = rd.FallbackMode == MsrLib.FallbackMode.Manual ? "B" : (rd.FallbackMode == MsrLib.FallbackMode.Technical ? "T" : string.Empty);
            psd.ApprovalCode = rd.ApprovalCode;
            psd.TipAmount = rd.TipAmount.GetValueOrDefault();
            psd.CashBackAmount = rd.CashBackAmount.GetValueOrDefault();
            psd.DonationAmount = rd.DonationAmount.GetValueOrDefault();
            psd.OriginalAmount = rd.TotalAmount;
            // A null TransactionTotal gives 0, which makes the builder print TotalRequestedAmount
            // as the total.
            psd.ApprovedAmount = rd.TransactionTotal.GetValueOrDefault();
            // Example: TotalAmount 40.00, tip 5.00, no cashback, donation 2.00 gives 47.00.
            psd.TotalRequestedAmount = psd.OriginalAmount + psd.CashBackAmount + psd.TipAmount + psd.DonationAmount;
            psd.HostControlData = rd.Cdb[CardDataField.hostControlData];
            psd.TerminalId = rd.TerminalId;
            psd.ReceiptChipData = rd.ChipData;
            psd.ReceiptCheckNumber = rd.InvoiceNumber;
            psd.ReconciliationId = rd.ReconciliationId;

            if (rd.Decision == "A")
            {
                psd.FinalResult = MsrOperationResult.Approved;
            }
            else if (rd.Decision == "F" || LaneError.OFFLINEDECLINES.Contains(rd.ErrorCode))
            {
                psd.FinalResult = MsrOperationResult.Available;
            }
            else
            {
                psd.FinalResult = MsrOperationResult.Declined;
            }

            psd.DccElected = rd.DccElected;

            // The numeric and object DCC fields are converted to strings here because the builder
            // passes string values to ReceiptUtil.FormatDccInfo.
            if (rd.DccElected)
            {
                psd.DCCDisclaimer = rd.DCCDisclaimer;
                psd.ExchangeRate = rd.ExchangeRate;
                psd.ForeignAmount = rd.ForeignAmount.HasValue ? rd.ForeignAmount.ToString() : null;
                psd.ForeignCurrencyAlpha = rd.ForeignCurrencyAlpha != null ? rd.ForeignCurrencyAlpha.ToString() : null;
                psd.ForeignCurrencyScale = rd.ForeignCurrencyScale.HasValue ? rd.ForeignCurrencyScale.ToString() : null;
                psd.Margin = rd.Margin.ToString();
            }

            // The donation disclaimer is carried only when a positive donation will actually be
            // printed.
            if (psd.DonationAmount > 0)
            {
                psd.DonationDisclaimer = rd.DonationDisclaimer;
            }

            psd.ReceiptCulture = rd.ReceiptCulture;

            new GlobalNorthReceiptDataBuilder(DisplayCurrencyIsoCodeOnReceiptDefault).Build(_receiptSettings, psd, rf, _logger);
            return rf.ToString();
        }

        #endregion

        // EMV tags printed as offline data for declined chip transactions.
        private static readonly int[] offlineTags = new[]
        {
            0x50,   // Application label
            0x5A,   // PAN
            0x82,   // AIP
            0x8A,   // Authorization response code
            0x95,   // TVR
            0x9A,   // Transaction date
            0x9C,   // Transaction type
            0x5F2A, // Transaction currency code
            0x5F34, // PAN sequence number
            0x9F02, // Amount authorized
            0x9F03, // Amount other
            0x9F10, // Issuer application data
            0x9F12, // Application preferred name
            0x9F1A, // Terminal country code
            0x9F26, // Application cryptogram
            0x9F27, // Cryptogram information data
            0x9F34, // CVM results
            0x9F36, // ATC
        };

        /// <summary>
        /// A mutable field bag filled by either entry point and read once by the builder; each
        /// receipt gets a new instance.
        /// </summary>
        private class PaymentStateData
        {
            public string Language;

            public PaymentMode PaymentMode;

            public string CardType;

            public string CardIssuer;

            public string PosSeqNum;

            public bool ChipMode;

            public string EntryMode;

            public string AccountType;

            public string MaskedCardNumber;

            public string MaskedForReceipt;

            public bool Captured;

            public string FallbackCode;

            public string ApprovalCode;

            /// <summary>
            /// Neither entry point assigns this, so the builder falls back to printing "00" as the
            /// response code.
            /// </summary>
            public string IsoResponseCode;


            /// <summary>
            /// Captured when the instance is created, so the printed time and date are those of
            /// receipt formatting, not of the original transaction.
            /// </summary>
            public DateTime TransactionTime = DateTime.Now;
            public decimal TipAmount;

            public decimal CashBackAmount;

            public decimal DonationAmount;

            public decimal OriginalAmount;
            public decimal ApprovedAmount;

            public decimal TotalRequestedAmount;

            // String of comma-separated values presented by the host
            public string HostControlData;

            // Terminal ID
            public string TerminalId;

            public string DonationDisclaimer;

            // Purchase decision
            public MsrOperationResult FinalResult;

            // Receipt Chip data
            public ChipData ReceiptChipData;

            // Check number
            public string ReceiptCheckNumber;

            public string ReconciliationId;

            // DCC fields
            public bool DccElected { get; set; }

            public string DCCDisclaimer { get; set; }

            public string ExchangeRate { get; set; }

            public string ForeignAmount { get; set; }

            public string ForeignCurrencyAlpha { get; set; }

            public string ForeignCurrencyScale { get; set; }

            public string Margin { get; set; }

            public string ReceiptCulture { get; set; }
        }

        /// <summary>
        /// Created fresh for each receipt. Build stores the formatter in a field that the print
        /// helpers use, so the helpers are only valid during a Build call.
        /// </summary>
        private class GlobalNorthReceiptDataBuilder
        {
            #region Display Form Formatter Helper Methods

            /// <summary>
            /// Set at the start of Build; the private print helpers write through it.
            /// </summary>
            private ReceiptFormatter rf;
            /// <summary>
            /// Merchant currency code shown on the left side of the DCC exchange-rate line.
            /// </summary>
            private string _currency;
            private bool _displayCurrencyIsoCodeOnReceiptDefault;

            public GlobalNorthReceiptDataBuilder(bool DisplayCurrencyIsoCodeOnReceiptDefault)
            {
                _displayCurrencyIsoCodeOnReceiptDefault = DisplayCurrencyIsoCodeOnReceiptDefault;
            }

            private string FormatCurrency(decimal amount)
            {
                return ReceiptUtil.FormatCurrency(amount, ConfigurationManagerEx.GetBooleanSetting("poi.DisplayCurrencyIsoCodeOnReceipt", _displayCurrencyIsoCodeOnReceiptDefault));
            }

            /// <summary>
            /// Uses only the first character of symbol as the fill character, so symbol must be
            /// non-empty; label may be null for a plain rule line.
            /// </summary>
            private void PrintBanner(string symbol, string label)
            {
                rf.WriteBanner(symbol[0], label);
            }

            private void PrintKeyValue(string key, string textValue)
            {
                rf.WriteKeyValue(key, textValue);
            }

            private void PrintKeyCurrency(string key, decimal value)
            {
                rf.WriteKeyValue(key, FormatCurrency(value));
            }

            private void PrintLeftCenterRight(string left, string center, string right)
            {
                rf.WriteLine(left, center, right);
            }

            private void PrintLine()
            {
                rf.WriteBlankLine();
            }

            /// <summary>
            /// Wraps the text to the formatter's effective width with LineBreaker. Null or empty
            /// text writes nothing, not even the trailing blank line.
            /// </summary>
            protected void PrintTextBlock(ReceiptFormatter rf, string text, bool blankLineAfter)
            {
                if (string.IsNullOrEmpty(text))
                    return;
                foreach (var line in new LineBreaker(text, rf.EffectiveWidth))
                    rf.WriteLine(line);
                if (blankLineAfter)
                    rf.WriteBlankLine();
            }

            /// <summary>
            /// Null-safe: null or empty input is returned unchanged.
            /// </summary>
            private static string TrimEnd(string s)
            {
                if (string.IsNullOrEmpty(s))
                    return s;
                return s.TrimEnd();
            }


            #endregion

            /// <summary>
            /// Renders every section in a fixed order into rf. The thread culture is changed for
            /// the duration so resource strings and formatting follow the receipt language.
            /// </summary>
            public void Build(IReceiptSettings controller, PaymentStateData psd, 
                              ReceiptFormatter rf, IMsrLogger logger)
            {
                this.rf = rf;

                _currency = controller.MerchantCurrencyCode;
                // Both cultures are saved first so the finally block can restore them even if
                // rendering throws.
                var oldCulture = Thread.CurrentThread.CurrentCulture;
                var oldUICulture = Thread.CurrentThread.CurrentUICulture;
                try
                {
                    string language = null;
                    // A card language code gets a Canadian region suffix, for example "fr" becomes
                    // "fr-CA"; otherwise the receipt culture string is used as-is.
                    if (psd.Language != null)
                    {
                        language = psd.Language + "-CA";
                    }
                    else
                    {
                        language = psd.ReceiptCulture;
                    }
                    // An empty language leaves the current culture in place. An unknown one throws
                    // CultureNotFoundException, which is logged, and rendering continues in the
                    // current culture.
                    if (!string.IsNullOrEmpty(language))
                    {
                        var ci = CultureInfo.GetCultureInfo(language);
                        Thread.CurrentThread.CurrentCulture = ci;
                        Thread.CurrentThread.CurrentUICulture = ci;
                    }
                }
                catch (CultureNotFoundException ex)
                {
                    logger.LogMessage(MsrLogLevel.Error, string.Format("Error with culture: {0}", ex));
                }
                try
                {
                    string entryMode;
                    // Maps the entry-mode code to a localized label. Null is treated as keyed, and
                    // any unrecognized code is printed raw.
                    if (psd.EntryMode == null)
                    {
                        entryMode = ResourceStrings.ResourceStrings.Inputindicator_Keyed;
                    }
                    else if (psd.EntryMode == "icc")
                    {
                        entryMode = ResourceStrings.ResourceStrings.Inputindicator_Icc;
                    }
                    else if (psd.EntryMode == "ricc")
                    {
                        entryMode = ResourceStrings.ResourceStrings.Contactless;
                    }
                    else if (psd.EntryMode == "keyed")
                    {
                        entryMode = ResourceStrings.ResourceStrings.Inputindicator_Keyed;
                    }
                    else if (psd.EntryMode == "swiped")
                    {
                        // A swipe with fallback code "T" or "B" is labelled as a fallback swipe,
                        // the same as "fswipe".
                        if (psd.FallbackCode == "T" ||
                            psd.FallbackCode == "B")
                        {
                            entryMode = ResourceStrings.ResourceStrings.Fallback_Swiped;
                        }
                        else
                        {
                            entryMode = ResourceStrings.ResourceStrings.Swiped;
                        }
                    }
                    else if (psd.EntryMode == "fswipe")
                    {
                        entryMode = ResourceStrings.ResourceStrings.Fallback_Swiped;
                    }
                    else
                    {
                        entryMode = psd.EntryMode;
                    }

                    string transType;
                    // Uncaptured (non-sale mode) transactions print PRE-AUTH only when the
                    // settings allow it; otherwise RETURN or PURCHASE.
                    if ((!psd.Captured) && controller.DisplayPreAuthTransType)
                    {
                        transType = ResourceStrings.ResourceStrings.Pre_Auth.ToUpper();
                    }
                    else
                    {
                        if (psd.PaymentMode == PaymentMode.Return)
                        {
                            transType = ResourceStrings.ResourceStrings.Return.ToUpper();
                        }
                        else
                        {
                            transType = ResourceStrings.ResourceStrings.Purchase.ToUpper();
                        }
                    }

                    // For credit, show card type, in this case issuer; else card type.
                    var cardType = psd.CardIssuer ?? psd.CardType ?? "credit";
                    // The issuer is provided in tag 50 for EMV.
                    var chipData = psd.ReceiptChipData;
                    // If the chip supplies a non-empty tag 50 value, it replaces the card type
                    // with trailing whitespace trimmed. The replacement is skipped when the type
                    // is exactly "DEBIT".
                    if (chipData != null)
                    {
                        var tag50 = chipData.GetPrintableValue(0x50);
                        if (!string.IsNullOrEmpty(tag50))
                        {
                            if (cardType != "DEBIT")
                            {
                                cardType = TrimEnd(tag50);
                            }
                        }
                    }

                    // This is what we do for the Host Control Data.
                    var cgd = GlobalControlData.Parse(psd.HostControlData);

                    var isoResponseCode = psd.IsoResponseCode;
                    if (string.IsNullOrEmpty(isoResponseCode))
                    {
                        isoResponseCode = "00";
                    }

                    // Header section: banner, terminal, optional check number, time, date, card
                    // type, masked number and entry method.
                    PrintBanner("*", transType);
                    PrintLine();

                    PrintKeyValue(ResourceStrings.ResourceStrings.Terminal_ID.ToUpper(), psd.TerminalId);
                    if (!string.IsNullOrEmpty(psd.ReceiptCheckNumber))
                    {
                        PrintKeyValue(ResourceStrings.ResourceStrings.Check_Num.ToUpper(), psd.ReceiptCheckNumber);
                    }
                    PrintKeyValue(ResourceStrings.ResourceStrings.Time.ToUpper(), psd.TransactionTime.ToString("HH:mm:ss"));
                    PrintKeyValue(ResourceStrings.ResourceStrings.Date.ToUpper(), psd.TransactionTime.ToString("yyyy-MM-dd"));
                    PrintKeyValue(ResourceStrings.ResourceStrings.Card_Type.ToUpper(), cardType ?? "******");
                    PrintKeyValue(ResourceStrings.ResourceStrings.Card_Num.ToUpper(), psd.MaskedForReceipt ?? "****************");
                    PrintKeyValue(ResourceStrings.ResourceStrings.Entry_Method.ToUpper(), entryMode);
                    // Response code, authorization code and the optional transaction id are
                    // printed only for approved results.
                    if (psd.FinalResult == MsrOperationResult.Approved)
                    {
                        PrintKeyValue(ResourceStrings.ResourceStrings.Response_Code.ToUpper(), isoResponseCode);
                        PrintKeyValue(ResourceStrings.ResourceStrings.Author.ToUpper(), psd.ApprovalCode ?? string.Empty);
                        if (!string.IsNullOrEmpty(psd.ReconciliationId))
                        {
                            PrintKeyValue(ResourceStrings.ResourceStrings.Trans_Id, psd.ReconciliationId);
                        }
                    }
                    PrintLine();

                    // The amount-due line appears only when there is a tip, cashback or donation
                    // to break out.
                    if (psd.TipAmount > 0 || psd.CashBackAmount > 0 || psd.DonationAmount > 0)
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Amount_Due.ToUpper(), psd.OriginalAmount);
                    }
                    if (psd.TipAmount > 0)
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Tip.ToUpper(), psd.TipAmount);
                    }
                    if (psd.CashBackAmount > 0)
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Cashback.ToUpper(), psd.CashBackAmount);
                    }
                    if (psd.DonationAmount > 0)
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Donation.ToUpper(), psd.DonationAmount);
                        if (!string.IsNullOrEmpty(psd.DonationDisclaimer))
                        {
                            PrintTextBlock(rf, psd.DonationDisclaimer, true);
                        }
                    }
                    // A positive approved amount is printed as the total; otherwise the requested
                    // total is used, as for declines where nothing was approved.
                    if (psd.ApprovedAmount > 0)
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Total.ToUpper(), psd.ApprovedAmount);
                    }
                    else
                    {
                        PrintKeyCurrency(ResourceStrings.ResourceStrings.Total.ToUpper(), psd.TotalRequestedAmount);
                    }
                    PrintLine();

                    if (psd.DccElected)
                    {
                        string foreignAmount;
                        string exchangeRateFormatted;
                        string marginFormatted;

                        // FormatDccInfo returns the formatted foreign amount, exchange rate and
                        // margin through the out parameters used in the three lines below.
                        ReceiptUtil.FormatDccInfo(psd.ForeignAmount, psd.ForeignCurrencyAlpha,
                                                      psd.ForeignCurrencyScale, psd.ExchangeRate, psd.Margin,
                                                      out foreignAmount, out exchangeRateFormatted,
                                                      out marginFormatted, null);

                        PrintKeyValue(ResourceStrings.ResourceStrings.Exchange_Rate, string.Format("1 {0} = {1}", _currency, exchangeRateFormatted));
                        PrintKeyValue(ResourceStrings.ResourceStrings.Rate_includes, string.Format("{0}% {1}", marginFormatted, ResourceStrings.ResourceStrings.Margin));
                        PrintKeyValue(ResourceStrings.ResourceStrings.Transaction_Currency, foreignAmount);
                        PrintLine();

                        if (!string.IsNullOrEmpty(psd.DCCDisclaimer))
                        {
                            PrintTextBlock(rf, psd.DCCDisclaimer, true);
                        }
                    }

                    // Chip section: application label when present, then AID, TVR and TSI values
                    // read from the chip data.
                    if (chipData != null)
                    {
                        // For 40722, render as "App Label" rather than "Application Preferred Name" or "App Pref Name".
                        var label = chipData.GetPrintableValue(40722);
                        if (!string.IsNullOrEmpty(label))
                        {
                            PrintKeyValue(ResourceStrings.ResourceStrings.App_Label.ToUpper(), label);
                        }

                        PrintKeyValue(ResourceStrings.ResourceStrings.AID.ToUpper(), chipData.GetPrintableValue(0x84));
                        PrintKeyValue(ResourceStrings.ResourceStrings.TVR.ToUpper(), chipData.GetPrintableValue(0x95));
                        PrintKeyValue(ResourceStrings.ResourceStrings.TSI.ToUpper(), chipData.GetPrintableValue(0x9B));
                    }

                    // Display Account Type
                    if (psd.AccountType == "S")
                    {
                        // "S" prints savings and "C" prints checking; any other value prints no
                        // account-type line.
                        PrintKeyValue(ResourceStrings.ResourceStrings.Account_Type.ToUpper(), ResourceStrings.ResourceStrings.Savings.ToUpper());
                    }
                    else if (psd.AccountType == "C")
                    {
                        PrintKeyValue(ResourceStrings.ResourceStrings.Account_Type.ToUpper(), ResourceStrings.ResourceStrings.Checking.ToUpper());
                    }
                    if (!string.IsNullOrEmpty(psd.PosSeqNum))
                    {
                        PrintKeyValue(ResourceStrings.ResourceStrings.Sequence_Number.ToUpper(), psd.PosSeqNum);
                    }
                    PrintLine();

                    string finalResult;
                    // Unknown and every unmatched result fall through to the declined text.
                    switch (psd.FinalResult)
                    {
                        case MsrOperationResult.Available:
                            finalResult = ResourceStrings.ResourceStrings.Transact_Not_Completed.ToUpper();
                            break;
                        case MsrOperationResult.Approved:
                            finalResult = ResourceStrings.ResourceStrings.Approved_Thank_You.ToUpper();
                            break;
                        default:
                        case MsrOperationResult.Unknown:
                            finalResult = ResourceStrings.ResourceStrings.Declined.ToUpper();
                            break;
                    }
                    // Prints the response code on the left, the localized result in the centre and
                    // the host's bank response code on the right; the right column is empty when
                    // none was parsed.
                    PrintLeftCenterRight(isoResponseCode, finalResult, cgd.BankResponseCode);
                    PrintLine();

                    // Writes one line per entry in offlineTags, labelled in hex. Example: 0x9F02
                    // prints as "tag 9F02".
                    if (psd.FinalResult == MsrOperationResult.Failed && psd.ReceiptChipData != null)
                    {
                        var data = psd.ReceiptChipData;
                        PrintBanner("-", null);
                        PrintBanner(" ", ResourceStrings.ResourceStrings.EMV_Offline_Data);
                        foreach (var tag in offlineTags)
                        {
                            PrintKeyValue(string.Format("tag {0:X}", tag), TrimEnd(data.GetPrintableValue(tag)));
                        }
                    }
                }
                finally
                {
                    // Restores the saved cultures so the caller's thread is left as it was found.
                    if (oldCulture != null)
                    {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                    }
                    if (oldUICulture != null)
                    {
                        Thread.CurrentThread.CurrentUICulture = oldUICulture;
                    }
                }
            }

            /// <summary>
            /// Parses comma-separated host control data. Only input whose first item is "GPEH"
            /// fills the fields. Example: "GPEH,05,123" gives BankResponseCode "05" and
            /// NewSequenceNumber "123"; any other input leaves both empty.
            /// </summary>
            public class GlobalControlData
            {
                private static readonly char[] comma_array = new[] { ',' };

                public static GlobalControlData Parse(string s)
                {
                    var cd = new GlobalControlData();
                    if (string.IsNullOrEmpty(s))
                    {
                        return cd;
                    }
                    var items = s.Split(comma_array);

                    // 1-GPEH, 2-Bank response code, 3-New Sequence Number
                    if (items[0] == "GPEH")
                    {
                        if (items.Length >= 2)
                        {
                            cd.BankResponseCode = items[1];
                        }
                        if (items.Length >= 3)
                        {
                            cd.NewSequenceNumber = items[2];
                        }
                    }

                    return cd;
                }

                /// <summary>
                /// Empty-string defaults mean callers never receive null, even when parsing is
                /// skipped.
                /// </summary>
                public string BankResponseCode = String.Empty;
                public string NewSequenceNumber = String.Empty;
            }
        }

    }

}
