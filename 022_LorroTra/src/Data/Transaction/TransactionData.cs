/*
 * Mutable per-transaction state handed between steps. ResponseMap holds the reader's latest
 * response, which MsrOperationEventFieldsData and TransactionInputData parse, while CardInserted,
 * CardReadFailed and FallbackTriggered together decide the fallback reason reported for a swipe.
 */
using MsrLib;
using melmelor;
using System.Collections.Generic;

namespace LorroTra.Data.Transaction
{
    public class TransactionData
    {
        public bool EmvTransactionStarted { get; set; }
        public PaymentOptions PaymentOptions { get; set; }
        public PaymentState PaymentState { get; set; }
        public Dictionary<Parameter, object> ResponseMap { get; set; }
        public string TerminalDecisionAfterGenAC { get; set; }
        public bool SignatureRequired { get; set; }
        public bool ConsumerDeviceVerified { get; set; }
        public bool FallbackTriggered { get; set; }
        public bool CardInserted { get; set; }
        public bool CardReadFailed { get; set; }
        public RoamCardReader ActiveReaders { get; set; }
        public TransactionState State { get; set; }
        public MsrProgressReportStep LastProgressReportStep { get; set; }
    }
}
