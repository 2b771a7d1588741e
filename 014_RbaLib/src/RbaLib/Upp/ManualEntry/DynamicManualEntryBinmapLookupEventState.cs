/*
 * Holds a transaction context and a dynamic manual entry flow request together as one state
 * object. Both values are required and are fixed at construction.
 */
using System;
using RbaLib.Upp.Messages;

namespace RbaLib.Upp.ManualEntry
{
    internal class DynamicManualEntryBinmapLookupEventState
    {
        internal UppTransactionContext TransactionContext { get; }
        internal DynamicManualEntryFlowRequest Request { get; }

        internal DynamicManualEntryBinmapLookupEventState(UppTransactionContext transactionContext, DynamicManualEntryFlowRequest request)
        {
            // Both null checks run before any assignment, so an instance can never hold a missing
            // context or request.
            if (transactionContext == null) { throw new ArgumentNullException("transactionContext"); }
            if (request == null) { throw new ArgumentNullException("request"); }
            TransactionContext = transactionContext;
            Request = request;
        }
    }
}
