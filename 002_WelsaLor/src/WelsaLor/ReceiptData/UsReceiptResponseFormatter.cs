/*
 * Formats the body of a payment receipt by writing lines in a fixed order to a ReceiptFormatter,
 * based on the ReceiptData it is given. RenderReceiptData writes, in order, the approval status,
 * any amount breakdown, card and account details and verification lines, then the optional DCC,
 * message, EMV and signature sections, each switched on by flags in the data. The EMV section
 * reads chip tags from the two tag tables at the end of the class and, for a chip decline, adds a
 * second table of raw tag values. Column alignment is set per section through SetCol2Offset, so
 * each block sets its own offset before writing two-column rows.
 */
using System;
using MsrLib.Logging;
using WelsaLor.ResourceStrings;

namespace WelsaLor.ReceiptData
{
    public class UsReceiptResponseFormatter : StructuredReceiptResponseFormatter
    {
        public UsReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger) : base(settings, logger)
        {
        }

        /// <summary>
        /// This formatter defaults to leaving the currency ISO code off the receipt.
        /// </summary>
        public override bool DisplayCurrencyIsoCodeOnReceiptDefault => false;

        protected override void RenderReceiptData(ReceiptFormatter rf, ReceiptData rd)
        {
            // In certification mode a banner and a line of characters that XML reserves are
            // printed ahead of the real receipt content.
            if (_receiptSettings.CertificationMode)
            {
                rf.WriteBanner('-', "XML PARSER TEST");
                rf.WriteLine(null, "< & >");
                rf.WriteBlankLine();
            }

            rf.WriteBanner('*', GetTransactionTypeString(rd));

            // Only one status line is written: approval is checked first, then call-issuer, and
            // anything else prints as declined.
            if (rd.IsApproved)
            {
                rf.WriteLine(null, ResourceStrings.ResourceStrings.Approved.ToUpper());
            }
            else if (rd.IsCallIssuer)
            {
                rf.WriteLine(null, ResourceStrings.ResourceStrings.Call_Issuer.ToUpper());
            }
            else
            {
                rf.WriteLine(null, ResourceStrings.ResourceStrings.Declined.ToUpper());
            }
            rf.WriteBlankLine();
            // Amount rows below align their value column at this offset.
            rf.SetCol2Offset(15);
            if (rd.SubTotalAmount != null)
            {
                // The breakdown appears only when a subtotal and at least one extra amount exist.
                // For example, a subtotal of 10.00 with a 2.00 tip prints Subtotal and Tip rows
                // before Total. A subtotal alone prints only the Total row.
                if (rd.CashBackAmount != null || rd.DonationAmount != null || rd.TipAmount != null)
                {
                    rf.WriteLine(ResourceStrings.ResourceStrings.Subtotal + ":", null,
                                 FormatCurrency(rd.SubTotalAmount.Value));
                    if (rd.TipAmount != null)
                    {
                        rf.WriteLine(ResourceStrings.ResourceStrings.Tip + ":", null,
                                     FormatCurrency(rd.TipAmount.Value));
                    }

                    if (rd.CashBackAmount != null)
                    {
                        rf.WriteLine(ResourceStrings.ResourceStrings.Cashback + ":", null,
                                     FormatCurrency(rd.CashBackAmount.Value));
                    }

                    if (rd.DonationAmount != null)
                    {
                        rf.WriteLine(ResourceStrings.ResourceStrings.Donation + ":", null, FormatCurrency(rd.DonationAmount.Value));
                        if (!string.IsNullOrEmpty(rd.DonationDisclaimer))
                        {
                            // The disclaimer is written right after the donation amount, so it
                            // stays next to the row it refers to.
                            WriteTextBlock(rf, rd.DonationDisclaimer, true);
                        }
                    }
                }
            }

            if (rd.TransactionTotal != null)
            {
                rf.WriteLine(ResourceStrings.ResourceStrings.Total + ":", null,
                             FormatCurrency(rd.TransactionTotal.Value));
            }

            rf.WriteBlankLine();

            // A missing issuer or masked card number prints as asterisks, so these rows are still
            // written.
            rf.Write2Col(ResourceStrings.ResourceStrings.Card_Type, rd.CardIssuer ?? "******");
            if (!string.IsNullOrEmpty(rd.FreewayCardEntry))
            {
                rf.Write2Col(ResourceStrings.ResourceStrings.Card_Entry, GetCardEntryString(rd));
            }
            rf.Write2Col(ResourceStrings.ResourceStrings.Acct_Num, rd.MaskedCard ?? "****************");

            // The approval code is shown only for approved transactions, which matches the status
            // line above.
            if (rd.IsApproved)
            {
                rf.Write2Col(ResourceStrings.ResourceStrings.Approval_Code, rd.ApprovalCode);
            }

			if (!string.IsNullOrEmpty(rd.ReconciliationId))
			{
				rf.Write2Col(ResourceStrings.ResourceStrings.Trans_Id, rd.ReconciliationId);
			}

            if (rd.AccountBalance != null)
            {
                rf.Write2Col(ResourceStrings.ResourceStrings.Account_Balance, FormatCurrency(rd.AccountBalance.Value));
			}

            rf.WriteBlankLine();

            // The blank separator is added only when at least one verification line was written,
            // so no empty gap appears otherwise.
            if (rd.PrintPinVerified || rd.PrintDeviceVerified)
            {                
                if (rd.PrintPinVerified)
                {
                    rf.WriteLine(null, ResourceStrings.ResourceStrings.Pin_Verified);
                }

                if (rd.PrintDeviceVerified)
                {
                    rf.WriteLine(null, ResourceStrings.ResourceStrings.Verified_By_Device);
                }

                rf.WriteBlankLine();
            }

            if (rd.DccElected)
            {
                PrintDccData(rf, rd);
            }

            //print receipt messages
            if (!string.IsNullOrEmpty(rd.ReceiptMessage))
            {
                // Each pipe-separated segment becomes its own receipt line. "A|B" prints two
                // lines, and a trailing pipe adds an empty line.
                var lines = rd.ReceiptMessage.Split('|');
                foreach (var line in lines)
                {
                    rf.WriteLine(line);
                }
            }

            if (rd.PrintEmvData)
            {
                PrintEmvReceiptData(rf, rd);
            }

            if (rd.PrintSignatureLine)
            {
                PrintSignatureLine(rf);
            }
        }

        /// <summary>
        /// Writes an EMV banner, the application label, network label and mode, then one row per
        /// common chip tag. On a chip decline it also writes the decline status and the offline
        /// data block.
        /// </summary>
        private void PrintEmvReceiptData(ReceiptFormatter rf, ReceiptData rd)
        {
            rf.WriteBanner('*', "EMV " + GetTransactionTypeString(rd));
            rf.WriteLine(ResourceStrings.ResourceStrings.App_Label + ":", null, rd.ChipData.GetPrintableValue(0x50));
            if (rd.NetworkLabel != null)
                rf.WriteLine(ResourceStrings.ResourceStrings.Network_Label + ":", null, rd.NetworkLabel);
            // Mode reads Card when the chip declined the transaction, and Issuer otherwise.
            rf.WriteLine(ResourceStrings.ResourceStrings.Mode + ":", null, rd.IsChipDecline ? ResourceStrings.ResourceStrings.Card : ResourceStrings.ResourceStrings.Issuer);

            rf.SetCol2Offset(5);
            // Labels and tags are paired by index, so the two arrays must keep the same length and
            // order. Both hold seven entries.
            for (var i = 0; i < __emv_common_labels.Length; i++)
            {
                var label = __emv_common_labels[i];
                var tag = __emv_common_tags[i];
                // A tag absent from the chip data prints as an empty value rather than being
                // skipped, which keeps the row layout fixed.
                var val = rd.ChipData.GetPrintableValue(tag)?.ToUpper() ?? "";
                rf.Write2Col(label, val);
            }
            rf.WriteBlankLine();
            if (rd.IsChipDecline)
            {
                rf.WriteLine(null, ResourceStrings.ResourceStrings.Declined.ToUpper());
                PrintEmvDeclineData(rf, rd);
            }

        }

        /// <summary>
        /// Prints every decline tag as a labeled row, then the three TAC values, all framed by dash
        /// rules.
        /// </summary>
        private void PrintEmvDeclineData(ReceiptFormatter rg, ReceiptData rd)
        {
            var cd = rd.ChipData;
            rg.WriteDashRule();
            rg.WriteLine(null, ResourceStrings.ResourceStrings.EMV_Offline_Data);

            rg.SetCol2Offset(13);

            foreach (var tag in __emv_decline_tags)
            {
                // Labels are lowercase hex without a prefix, so 0x9F02 prints as "tag 9f02".
                var label = "tag " + tag.ToString("x");
                var val = cd.GetPrintableValue(tag) ?? "";
                rg.Write2Col(label, val);
            }
            rg.Write2Col(ResourceStrings.ResourceStrings.TAC_Default, rd.TACDefault);
            rg.Write2Col(ResourceStrings.ResourceStrings.TAC_Denial, rd.TACDenial);
            rg.Write2Col(ResourceStrings.ResourceStrings.TAC_Online, rd.TACOnline);

            rg.WriteDashRule();
            rg.WriteBlankLine();
        }

        /// <summary>
        /// These labels are paired index by index with __emv_common_tags, and each is upper-cased
        /// once when the class is initialized.
        /// </summary>
        static readonly string[] __emv_common_labels = new string[]
            {
                ResourceStrings.ResourceStrings.AID.ToUpper(),
                ResourceStrings.ResourceStrings.TVR.ToUpper(),
                ResourceStrings.ResourceStrings.IAD.ToUpper(),
                ResourceStrings.ResourceStrings.TSI.ToUpper(),
                ResourceStrings.ResourceStrings.ARC.ToUpper(),
                ResourceStrings.ResourceStrings.AC.ToUpper(),
                ResourceStrings.ResourceStrings.CVM.ToUpper()
            };

        static readonly int[] __emv_common_tags = new int[] { 0x84, 0x95, 0x9F10, 0x9B, 0x8A, 0x9F26, 0x9F34 };

        static readonly int[] __emv_decline_tags = new int[]
            {0x50, 0x82, 0x95, 0x9A, 0x9C, 0x5F2A, 0x5F34, 0x9F02, 0x9F03, 0x9F07, 0x9F0D, 0x9F0E, 0x9F0F, 0x9F12, 0x9F1A, 0x9F26, 0x9F27, 0x9F34, 0x9F36, 0x9F37};
    }
}
