/*
 * Renders a receipt in the global format by overriding RenderReceiptData, which writes sections to
 * a ReceiptFormatter in a fixed order. That order is the type banner, the status, the amounts, an
 * optional DCC block, card and authorization details, the balance, verification lines, the
 * free-text message, EMV data and the signature line. The EMV section reads tags from the chip
 * data through parallel label and tag tables, picks the tag set by card issuer, and adds a decline
 * block when the chip declined. A decision made early, clearing the signature line for call-issuer
 * results, is read again at the very end.
 */
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.ResourceStrings;
using System;

namespace WelsaLor.ReceiptData
{
	using ResourceStrings = WelsaLor.ResourceStrings.ResourceStrings;

	/// <summary>
	/// Adds a terminal ID option and the EMV sections to the base structured formatter. The
	/// settings and logger go to the base class.
	/// </summary>
	public class GlobalReceiptResponseFormatter : StructuredReceiptResponseFormatter
	{

        /// <summary>
        /// printTerminalId defaults to false, so the terminal ID line appears only when a caller
        /// asks for it and the receipt has an ID.
        /// </summary>
        public GlobalReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger, bool printTerminalId = false) : base(settings, logger)
        {
            _printTerminalId = printTerminalId;
        }
        bool _printTerminalId;
        /// <summary>
        /// Always true, so this format shows the currency ISO code by default.
        /// </summary>
        public override bool DisplayCurrencyIsoCodeOnReceiptDefault
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Writes the chip decline block between dash rules: one row for each entry of
        /// __emv_decline_tags, then the three terminal action codes.
        /// </summary>
        private void PrintEmvDeclineData(ReceiptFormatter rg, ReceiptData rd)
		{
			var cdo = rd.ChipData;

			rg.WriteDashRule();
			rg.WriteLine(null, "EMV Offline Data", null);
			rg.SetCol2Offset(13);

			foreach (var tag in __emv_decline_tags)
			{
				// Labels use lowercase hex, so 0x5F2A gives "tag 5f2a".
				var label = "tag " + tag.ToString("x");
				// A tag missing from the chip data prints as an empty value instead of null.
				var value = cdo.GetPrintableValue(tag) ?? "";
				if(label.ToLower() == "tag 5a" && (!string.IsNullOrWhiteSpace(rd.MaskedCard)) && rd.MaskedCard.IndexOf("fixme") == -1)
				{
					rg.Write2Col(label, rd.MaskedCard);
				}
				else 
				{
					rg.Write2Col(label, value);
				}
					
				
			}

			rg.Write2Col(ResourceStrings.TAC_Default, rd.TACDefault);
			rg.Write2Col(ResourceStrings.TAC_Denial, rd.TACDenial);
			rg.Write2Col(ResourceStrings.TAC_Online, rd.TACOnline);
			rg.WriteDashRule();
			rg.WriteBlankLine();
		}
		
		/// <summary>
		/// Row labels for the EMV block; index i pairs with tag i in __emv_common_tags or
		/// __emv_visa_tags. The loop runs over this array's length, so both tag arrays need at
		/// least as many entries, and all three hold 11.
		/// </summary>
		private static readonly string[] __emv_common_labels = new string[]
		{
			ResourceStrings.AID.ToUpper(),
			ResourceStrings.TVR.ToUpper(),
			ResourceStrings.IAD.ToUpper(),
			ResourceStrings.TSI.ToUpper(),
			ResourceStrings.ARC.ToUpper(),
			ResourceStrings.PSN.ToUpper(),
			ResourceStrings.CVM.ToUpper(),
			ResourceStrings.ATC.ToUpper(),
			ResourceStrings.TT.ToUpper(),
			ResourceStrings.AC.ToUpper(),
			ResourceStrings.CID.ToUpper()
		};


		private static readonly int[] __emv_common_tags = new int[] 
        { 
            0x84, // (AID) Dedicated File (DF) Name
			0x95, // (TVR) Terminal Verification Results
			0x9F10, // (IAD) Issuer Application Data
			0x9B, // (TSI) Terminal Status Info
			0x8A, // (ARC) Authorization Response Code
			0x5F34, // (PSN) Application PAN Sequence Number
			0x9F34, // (CVM) Cardholder Verification Method Results
			0x9F36, // (ATC) Application Transaction Counter
			0x9C, // (TT) Transaction Type
			0x9F26, // (AC) Application Cryptogram
			0x9F27 // (CID) Cryptogram
        };

		/// <summary>
		/// Identical to __emv_common_tags except the AID row, which reads 0x9F06 instead of 0x84.
		/// </summary>
		private static readonly int[] __emv_visa_tags = new int[]
		{
			0x9F06, // (AID) Application Identifier
			0x95, // (TVR) Terminal Verification Results
			0x9F10, // (IAD) Issuer Application Data
			0x9B, // (TSI) Terminal Status Info
			0x8A, // (ARC) Authorization Response Code
			0x5F34, // (PSN) Application PAN Sequence Number
			0x9F34, // (CVM) Cardholder Verification Method Results
			0x9F36, // (ATC) Application Transaction Counter
			0x9C, // (TT) Transaction Type
			0x9F26, // (AC) Application Cryptogram
			0x9F27 // (CID) Cryptogram
		};

        /// <summary>
        /// PrintEmvDeclineData prints these tags in this order.
        /// </summary>
        private static readonly int[] __emv_decline_tags = new int[]
        {
            0x50, // App Label
            0x5A, // PAN
            0x82, // AIP
            0x95, // TVR
            0x9A, // Date
            0x9C, // Tran Type
            0x5F2A, // Currency Code
            0x5F34, // PAN Sequence Number
            0x9F02, // Amount Authorized
            0x9F03, // Amount Other
            0x9F07, // Application Usage Control
            0x9F0D, // IAC Default
            0x9F0E, // IAC Denial
            0x9F0F, // IAC Online
            0x9F10, // IAD
            0x9F12, // App Pref Name
            0x9F1A, // Terminal Country Code
            0x9F26, // AC
            0x9F27, // CID
            0x9F34, // CVM Results
            0x9F36, // ATC
            0x9F37  // Unpredictable Number
        };

		/// <summary>
		/// Writes the EMV section: a heading with the transaction type, the application label, the
		/// mode, the 11 label and tag rows, and the decline block when the chip declined.
		/// </summary>
		private void PrintEmvReceiptData(ReceiptFormatter rf, ReceiptData rd)
		{
			rf.WriteLine("******", "EMV " + GetTransactionTypeString(rd), "******");

			var label = rd.ChipData.GetPrintableValue(0x9F12);

			// If that tag was not present, use the application label
			if (string.IsNullOrEmpty(label))
				label = rd.ChipData.GetPrintableValue(0x50);

			rf.WriteLine(ResourceStrings.App_Label + ":", null, label);
			// Mode reads Card for a chip decline and Issuer otherwise.
			rf.WriteLine(ResourceStrings.Mode + ":", null,  rd.IsChipDecline? ResourceStrings.Card : ResourceStrings.Issuer);

			rf.SetCol2Offset(5);

			// The issuer match is exact and case-sensitive, so any value other than "VISA" uses
			// the common tags.
			int[] tags = (rd.CardIssuer == "VISA") 
				? __emv_visa_tags 
				: __emv_common_tags;

			for (var i = 0; i < __emv_common_labels.Length; i++)
			{
				var lab = __emv_common_labels[i];
				var tag = tags[i];

				// Values are uppercased first, so the AID cleanup on the next line works on "{0X".
				// For example, "{0xA000}" becomes "{0XA000}" and then "A000". The check compares
				// against the uppercased resource label, so it applies only when that label reads
				// "AID".
				var val = rd.ChipData.GetPrintableValue(tag)?.ToUpper() ?? "";
				if (lab == "AID") val = val.Replace("{0X", "").Replace("}", "");

				rf.Write2Col(lab, val);
			}

			rf.WriteBlankLine();

			// Check offline decline

			if (rd.IsChipDecline)
			{
				rf.WriteLine(null, ResourceStrings.Declined.ToUpper(), null);
				PrintEmvDeclineData(rf, rd);
			}
		}

        /// <summary>
        /// Writes the whole receipt body, and the order of the sections below is the order they
        /// appear on paper.
        /// </summary>
        protected override void RenderReceiptData(ReceiptFormatter rf, ReceiptData rd)
        {

            // Certification mode first writes a test line holding <, & and >, characters that must
            // be escaped in XML.
            if (_receiptSettings.CertificationMode)
            {
                rf.WriteBanner('-', "XML PARSER TEST");
                rf.WriteLine(null, "< & >", null);
                rf.WriteBlankLine();
            }

            // Transaction type banner

            switch (rd.TransactionType)
            {
                // Returns and voids get their own banner words, and every other type uses
                // GetTransactionTypeString.
                case TransactionType.Return:
                    rf.WriteBanner('*', ResourceStrings.Refund.ToUpper());
                    break;

                case TransactionType.Void:
                    rf.WriteBanner('*', ResourceStrings.Reversal.ToUpper());
                    break;

                default:
                    rf.WriteBanner('*', GetTransactionTypeString(rd));
                    break;
            }

            // "Approved", "Declined", or "Call Issuer" line.

            if (rd.IsApproved)
            {
                rf.WriteLine(null, ResourceStrings.Accepted.ToUpper(), null);
            }
            else if (rd.IsCallIssuer)
            {
                rf.WriteLine(null, ResourceStrings.Call_Issuer.ToUpper(), null);
                // Clearing this flag on the shared ReceiptData is what stops PrintSignatureLine at
                // the end of this method for call-issuer results.
                rd.PrintSignatureLine = false;
            }
            else
            {
                rf.WriteLine(null, ResourceStrings.Declined.ToUpper(), null);
            }

            rf.WriteBlankLine();

            // Print subtotal if Gratuity, Cashback or Donation is also printed

            rf.SetCol2Offset(12);

            // The subtotal prints only when at least one of cashback, donation or tip is present.
            // The tip is then skipped when it is zero, while cashback and donation print even at
            // zero. For example, a subtotal of 10.00 with a tip of 0.00 and nothing else prints
            // only the subtotal.
            if (rd.SubTotalAmount != null)
            {
                if (rd.CashBackAmount != null || rd.DonationAmount != null || rd.TipAmount != null)
                {
                    rf.WriteLine(ResourceStrings.Subtotal + ":", null, FormatCurrency(rd.SubTotalAmount.Value));
                    if (rd.TipAmount != null && rd.TipAmount.Value != 0.00M)
                    {
                        rf.WriteLine(ResourceStrings.Gratuity + ":", null, FormatCurrency(rd.TipAmount.Value));
                    }
                    if (rd.CashBackAmount != null)
                    {
                        rf.WriteLine(ResourceStrings.Cashback + ":", null, FormatCurrency(rd.CashBackAmount.Value));
                    }
                    if (rd.DonationAmount != null)
                    {
                        rf.WriteLine(ResourceStrings.Donation + ":", null, FormatCurrency(rd.DonationAmount.Value));
                        if (!string.IsNullOrEmpty(rd.DonationDisclaimer))
                            WriteTextBlock(rf, rd.DonationDisclaimer, true);
                    }
                }
            }

            // The total prints whenever it is set, independent of the subtotal block, and its
            // formatted string is trimmed of surrounding whitespace.
            if (rd.TransactionTotal != null)
                rf.WriteLine(ResourceStrings.Total + ":", null, FormatCurrency(rd.TransactionTotal.Value).Trim());

            // DCC stuff

            if (rd.DccElected)
            {

                // Format currency name based upon local language

                string localCurrencyName;
                // localCurrencyName is used only to fill the [ForeignCurrency] placeholder in the
                // DCC disclaimer below.
                ReceiptUtil.TryGetCurrencyName(rd.ForeignCurrencyAlpha.ToString(), out localCurrencyName);

                string formattedAmount, formattedCardholderAmount, formattedMarkup;
                // Produces the three strings used below: the final amount, the figure shown in the
                // exchange rate line, and the markup.
                ReceiptUtil.FormatDccInfo(rd.ForeignAmount, 
                    rd.ForeignCurrencyAlpha.ToString(), rd.ForeignCurrencyScale,
                    rd.ExchangeRate, rd.Margin?.ToString(),
                    out formattedAmount, out formattedCardholderAmount, out formattedMarkup);

                // The rate reads as one unit of the merchant currency, e.g. "1 EUR = 1.0850".
                rf.WriteLine(ResourceStrings.Exchange_Rate + ":", null, string.Format("1 {1} = {0}", formattedCardholderAmount, _receiptSettings.MerchantCurrencyCode));

                string bar = string.Empty;
                // MarginType "2" appends the over-ECB text and "3" the under-ECB text. Null or any
                // other value leaves the markup bare. For example, a markup of 3.5 with type "2"
                // prints "3.5%" followed by a space and the over text.
                switch (rd.MarginType?.ToString())
                {
                    case "2":
                        bar = " " + ResourceStrings.Over_ECB_Rate;
                        break;

                    case "3":
                        bar = " " + ResourceStrings.Under_ECB_Rate;
                        break;
                }

                rf.WriteLine(ResourceStrings.Mark_Up + ":", "", string.Format("{0}%{1}", formattedMarkup, bar));
                rf.WriteBlankLine();

                rf.WriteLine(ResourceStrings.Final_Amount.ToUpper() + ":", null, formattedAmount);
                rf.WriteLine("(" + ResourceStrings.Transaction_Currency + ")", null, null);
                rf.WriteBlankLine();

				if (!string.IsNullOrEmpty(rd.DCCDisclaimer))
				{
					// The [ForeignCurrency] and [margin] placeholders are replaced with the
					// currency name and the formatted markup before the text block is written.
					var dccDisclaimer = rd.DCCDisclaimer.Replace("[ForeignCurrency]", localCurrencyName).Replace("[margin]", formattedMarkup);
					WriteTextBlock(rf, dccDisclaimer, true);
				}

				
            }

            // Standard fields
            rf.WriteBlankLine();


            if (!String.IsNullOrWhiteSpace(rd.CardIssuer))
                rf.WriteLine(ResourceStrings.Card_Type + ":", null, rd.CardIssuer);

            rf.WriteLine(ResourceStrings.Card_Entry + ":", null, GetCardEntryString(rd));
            // The expiry date is never printed, because this line always shows the mask.
            rf.WriteLine(ResourceStrings.Card_Expiration_Date + ":", null, "**/**");

            if (!String.IsNullOrWhiteSpace(rd.AccountType))
                rf.WriteLine(ResourceStrings.Account_Type + ":", null, rd.AccountType);

            if (!String.IsNullOrWhiteSpace(rd.MaskedCard) && rd.MaskedCard.IndexOf("fixme") == -1)
                rf.WriteLine(ResourceStrings.Acct_Num + ":", null, rd.MaskedCard);

            if (rd.IsApproved)
            {

                // Handle empty approval code, or handle approval code with '*'.

                string approvalCode;
                // An empty approval code prints as "xxxxx". A code containing '*' is replaced by
                // the transaction date's ticks modulo 99991, a number from 0 to 99990; for
                // example, 100000 ticks gives 9.
                if (string.IsNullOrEmpty(rd.ApprovalCode))
                {
                    approvalCode = "xxxxx";
                }
                else
                {
                    approvalCode = rd.ApprovalCode;
                    if (approvalCode.IndexOf("*") > -1)
                        approvalCode = (rd.TransactionDate.Ticks % 99991).ToString();
                }

                rf.WriteLine(ResourceStrings.Auth_Code.ToUpper() + ":", null, approvalCode);

                if (!string.IsNullOrEmpty(rd.ReconciliationId))
                    rf.WriteLine(ResourceStrings.Trans_Id + ":", null, rd.ReconciliationId);

			}

			// This line needs both the constructor flag and a non-empty terminal ID.
			if (_printTerminalId && !string.IsNullOrEmpty(rd.TerminalId))
				rf.WriteLine(ResourceStrings.Terminal_ID + ":", null, rd.TerminalId);

			// decimal.MinValue is treated like null, meaning there is no balance. The currency
			// falls back to the current region's ISO symbol and the scale to the current culture's
			// currency digits. A parenthesized amount such as "(5.00)" is rewritten as "-5.00".
			if (rd.AccountBalance != null && rd.AccountBalance != decimal.MinValue)
            {
                var amt = rd.AccountBalance.Value; var cur = (string)(rd.ForeignCurrencyAlpha ?? System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol);
                var formattedAmt = ReceiptUtil.FormatForeignCurrency(amt, cur,
                    rd.ForeignCurrencyScale ?? System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits);
                rf.WriteLine(ResourceStrings.Account_Balance, " ", formattedAmt.Replace("(", "-").Replace(")", ""));
            }

            rf.WriteBlankLine();

            // PIN and device verification lines
            if (rd.PrintPinVerified || rd.PrintDeviceVerified)
            {
                // The blank line after these is written only when at least one verification line
                // was written.
                if (rd.PrintPinVerified) rf.WriteLine(null, ResourceStrings.Pin_Verified, null);
                if (rd.PrintDeviceVerified) rf.WriteLine(null, ResourceStrings.Verified_By_Device, null);
                rf.WriteBlankLine();
            }

            // Write any receipt message

            if (!String.IsNullOrEmpty(rd.ReceiptMessage))
            {

                // Each '|' starts a new receipt line, so "Thank you|Come again" prints as two
                // lines.
                foreach (var s in rd.ReceiptMessage.Split(new char[] { '|' }))
                {
                    rf.WriteLine(s.ToString(), null, null);
                }
            }


            // EMV data and then the signature line always close the receipt, in this order.
            if (rd.PrintEmvData)
                PrintEmvReceiptData(rf, rd);

            if (rd.PrintSignatureLine)
                PrintSignatureLine(rf);
        }


    }
}
