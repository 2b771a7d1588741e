/*
 * Holds the stored details of a completed transaction as public fields with no behavior.
 * GenerateReceiptText reads a subset of them to rebuild receipt text after the fact.
 */
using System;
using MsrLib;

namespace WelsaLor.ReceiptData
{
    public class ReceiptData
    {
        /// <summary>
        /// Defaults to the moment the object is created.
        /// </summary>
        public DateTime TransactionDate = DateTime.Now;

        public string FreewayCardType;
        /// <summary>
        /// These marker defaults are printed verbatim if the caller never overwrites them. For
        /// example, MaskedCard would appear as the card number.
        /// </summary>
        public string CardIssuer = "(fixme-CardIssuer)";
        public string MaskedCard = "(fixme-MaskedCard)";
        public string FreewayCardEntry = "(fixme-CardEntry)";
        public FallbackMode FallbackMode;
        public string ApprovalCode = "(fixme-ApprovalCode)";
        public string CheckNumber = "(fixme-CheckNumber)";
        public TransactionType TransactionType;
        public TransactionMode TransactionMode;
        public bool IsApproved;
        public bool IsCallIssuer;
        public bool IsPartialApproval;
        public string FreewayRequestId = "(fixme-FreewayRequestId)";
        public string ReconciliationId;

        public string AccountType;
        public string IssuerEntryName {get; set;}
        public decimal? TipAmount;
        public decimal TotalAmount;
        public decimal? AccountBalance;
        public bool PrintPinVerified;
        public bool PrintDeviceVerified;
        public bool PrintSignatureLine;
        public string PostSignatureLines;

        public decimal? SubTotalAmount;
        public decimal? CashBackAmount;
        public decimal? DonationAmount;
        public string DonationDisclaimer;
        /// <summary>
        /// When null, GenerateReceiptText uses 0 as the approved amount, so the printed total falls
        /// back to TotalAmount plus the extras.
        /// </summary>
        public decimal? TransactionTotal;
        public string TransactionTotalCurrency;
        public bool PrintEmvData;
        public bool IsChipDecline;
        public ChipData ChipData;
        public string TACDefault;
        public string TACDenial;
        public string TACOnline;

        // DCC Strings.
        public bool DccElected;
        public string ExchangeRate;
        /// <summary>
        /// Converted with ToString when DccElected is true, so it must be set for DCC receipts.
        /// </summary>
        public object Margin;
        public object MarginType;
        public object ForeignCurrencyAlpha;
        public int? ForeignCurrencyScale;
        public decimal? ForeignAmount;
        public string DCCDisclaimer;
        public string DCCSource;

        // Check
        public string CheckApprovalCode;
        public string CheckCheckNumber;
        public string CheckDenialRecordNumber;
        public string CheckMerchantId;
        public string CheckReturnFee;
        public string CheckReturnNote;
        public string CheckTerminalId;
        public string CheckTraceId;

        public bool CheckIsApprovedForACH;

        public string ReceiptMessage;

        public string NetworkLabel;
        /// <summary>
        /// Indexed directly by GenerateReceiptText for sequence number, account type and host
        /// control data, so it must be non-null.
        /// </summary>
        public CardDataBlock Cdb;

        // These fields are set for GlobalEastCanadaReceiptResponseFormatter.
        public string Decision;
        public string ErrorCode;
        public string InvoiceNumber;
        /// <summary>
        /// A language code gets a Canadian region suffix when it is applied; ReceiptCulture is used
        /// only when this is null.
        /// </summary>
        public string Language;
        public string TerminalId;
        public string ReceiptCulture;
    }
}
