/*
 * Writes the check-specific body of a receipt into a ReceiptFormatter through the base class's
 * RenderReceiptData hook. Three configuration texts are read once per type into static fields and
 * shared by every instance. The layout depends on TransactionType. An approved purchase prints a
 * heading, the amount, the return fee and note, the identifiers and an optional signature line. A
 * declined purchase prints the denial and check numbers and then _nachaText. Delayed charges,
 * returns and voids print shorter blocks, and any other type writes nothing.
 */
using System;
using MsrLib.Logging;

namespace WelsaLor.ReceiptData
{
    public class CheckReceiptResponseFormatter : StructuredReceiptResponseFormatter
    {
        /// <summary>
        /// Static initializers run once per type, so changing these settings later has no effect on
        /// an instance that is already loaded.
        /// </summary>
        private static string _ecaAuthorizationText = Utilities.ConfigurationManagerEx.GetStringSetting("check.ecaAuthorizationText", "");
        private static string _nachaText = Utilities.ConfigurationManagerEx.GetStringSetting("check.nachaText", "");
        /// <summary>
        /// The resource string passed here is printed only when the receipt data carries no
        /// CheckReturnFee.
        /// </summary>
        private static string _defaultCheckReturnFee = Utilities.ConfigurationManagerEx.GetStringSetting("check.defaultReturnFee", ResourceStrings.ResourceStrings.Maximum_Fee_Allowed_By_State_Law);

        public CheckReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger) : base(settings, logger)
        {
        }

        /// <summary>
        /// Check receipts return false, so they do not show the currency ISO code by default.
        /// </summary>
        public override bool DisplayCurrencyIsoCodeOnReceiptDefault
        {
            get
            {
                return false;
            }
        }

        protected override void RenderReceiptData(ReceiptFormatter rf, ReceiptData rd)
        {
            // The offset is set before the switch, so every Write2Col row in every case lines its
            // value up at column 18.
            rf.SetCol2Offset(18);

            switch (rd.TransactionType)
            {
                case TransactionType.Purchase:

                    if (rd.IsApproved)
                    {
                        // The authorization text and its blank line come before the ELECTRONIC
                        // CHECK heading only for ACH-approved checks; other approved checks get
                        // just a CHECK heading.
                        if (rd.CheckIsApprovedForACH)
                        {
                            rf.WriteLine(_ecaAuthorizationText, null, null);
                            rf.WriteBlankLine();

                            rf.WriteLine(ResourceStrings.ResourceStrings.Electronic_Check.ToUpper(), null, null);
                        }
                        else
                        {
                            rf.WriteLine(ResourceStrings.ResourceStrings.Check.ToUpper(), null, null);
                        }
                        rf.WriteBlankLine();
                        // A null from FormatCurrency becomes an empty string, so the AMOUNT label
                        // still prints with no value beside it.
                        rf.Write2Col(ResourceStrings.ResourceStrings.Amount.ToUpper(), FormatCurrency(rd.TotalAmount) ?? string.Empty);
                        rf.WriteBlankLine();
                        // A null fee falls back to the configured default, but an empty fee is
                        // kept and prints as blank.
                        rf.Write2Col(ResourceStrings.ResourceStrings.Return_Check_Fee.ToUpper(), rd.CheckReturnFee ?? _defaultCheckReturnFee);
                        // A missing note is passed as an empty block instead of skipping the call.
                        WriteTextBlock(rf, rd.CheckReturnNote ?? string.Empty, false);
                        rf.WriteBlankLine();
                        rf.Write2Col(ResourceStrings.ResourceStrings.Terminal_ID.ToUpper(), rd.CheckTerminalId ?? string.Empty);
                        rf.Write2Col(ResourceStrings.ResourceStrings.Merchant_ID.ToUpper(), rd.CheckMerchantId ?? string.Empty);
                        rf.Write2Col(ResourceStrings.ResourceStrings.Check_No.ToUpper(), rd.CheckCheckNumber ?? string.Empty);
                        rf.Write2Col(ResourceStrings.ResourceStrings.Trace_ID.ToUpper(), rd.CheckTraceId ?? string.Empty);
                        rf.Write2Col(ResourceStrings.ResourceStrings.Approval_Code.ToUpper(), rd.CheckApprovalCode ?? string.Empty);
                        rf.WriteBlankLine();

                        // The signature line needs both an approved purchase and the
                        // PrintSignatureLine flag.
                        if (rd.PrintSignatureLine)
                        {
                            PrintSignatureLine(rf);
                        }
                    }
                    else
                    {
                        // The denial record row is skipped when the number is null or empty, while
                        // the check number row below always prints.
                        if (!string.IsNullOrEmpty(rd.CheckDenialRecordNumber))
                        {
                            rf.Write2Col(ResourceStrings.ResourceStrings.Denial_Record_No.ToUpper(), rd.CheckDenialRecordNumber ?? string.Empty);
                        }
                        rf.Write2Col(ResourceStrings.ResourceStrings.Check_No.ToUpper(), rd.CheckCheckNumber ?? string.Empty);
                        rf.WriteBlankLine();
                        // _nachaText follows every declined purchase, even when the setting is
                        // empty.
                        rf.WriteLine(_nachaText, null, null);
                    }
                    break;

                // Delayed charges and returns share one layout and differ only in the amount
                // label. Neither prints the terminal ID or the approval code.
                case TransactionType.DelayedCharges:
                    rf.WriteLine(ResourceStrings.ResourceStrings.Electronic_Adjustment.ToUpper(), null, null);
                    rf.WriteBlankLine();
                    rf.Write2Col(ResourceStrings.ResourceStrings.Amount.ToUpper(), FormatCurrency(rd.TotalAmount) ?? string.Empty);
                    rf.WriteBlankLine();
                    rf.Write2Col(ResourceStrings.ResourceStrings.Merchant_ID.ToUpper(), rd.CheckMerchantId ?? string.Empty);
                    rf.Write2Col(ResourceStrings.ResourceStrings.Check_No.ToUpper(), rd.CheckCheckNumber ?? string.Empty);
                    rf.Write2Col(ResourceStrings.ResourceStrings.Trace_ID.ToUpper(), rd.CheckTraceId ?? string.Empty);
                    break;

                case TransactionType.Return:
                    rf.WriteLine(ResourceStrings.ResourceStrings.Electronic_Adjustment.ToUpper(), null, null);
                    rf.WriteBlankLine();
                    rf.Write2Col(ResourceStrings.ResourceStrings.Refund_Amount.ToUpper(), FormatCurrency(rd.TotalAmount) ?? string.Empty);
                    rf.WriteBlankLine();
                    rf.Write2Col(ResourceStrings.ResourceStrings.Merchant_ID.ToUpper(), rd.CheckMerchantId ?? string.Empty);
                    rf.Write2Col(ResourceStrings.ResourceStrings.Check_No.ToUpper(), rd.CheckCheckNumber ?? string.Empty);
                    rf.Write2Col(ResourceStrings.ResourceStrings.Trace_ID.ToUpper(), rd.CheckTraceId ?? string.Empty);
                    break;

                // A void prints no amount, only the check number and the trace ID.
                case TransactionType.Void:
                    rf.WriteLine(ResourceStrings.ResourceStrings.Electronic_Void.ToUpper(), null, null);
                    rf.WriteBlankLine();
                    rf.Write2Col(ResourceStrings.ResourceStrings.Check_No.ToUpper(), rd.CheckCheckNumber ?? string.Empty);
                    rf.Write2Col(ResourceStrings.ResourceStrings.Trace_ID.ToUpper(), rd.CheckTraceId ?? string.Empty);
                    break;
            }
        }
    }
}
