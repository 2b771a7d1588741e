/*
 * Carries the state of one payment request as it moves between the POS side, the transport side
 * and the FCC database. The four request and response objects start out empty, so code such as
 * FccSqlite.UpdateRequestInfoAndGetTor can read their fields without null checks, while rw, cn and
 * entry start as null.
 */
using System;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    internal class RequestStateInfo
    {
        public POSRequestWrapper rw;
        public TransactionRequest treq = new TransactionRequest();
        public TransactionResponse trsp = new TransactionResponse();
        public POSRequest preq = new POSRequest();
        public POSResponse prsp = new POSResponse();
        public CardNumber cn;
        public LogEntry entry;
        public string cardData;
        public string fccRequestId;
        public bool allowIncrAuth { get; set; } = false;
        public string sigCapData { get; set; } = null;
        public Exception ex { get; set; }
        public bool isInitialRequest { get; set; } = false;
        public bool isReAuth { get; set; } = false;
        /// <summary>
        /// AddTransaction stores useDcc as 1 only when this is Accepted.
        /// </summary>
        public DCCState dccElected { get; set; }
        public bool isOfflineTransaction { get; set; } = false;
        public bool isVerbalAuth { get; internal set; } = false;
        public bool isFreewayRequest { get; set; } = false;
        public bool tor { get; internal set; } = false;
        public IEvtanorStateInfo evtanorStateInfo { get; set; } = null;
    }
}
