/*
 * Answers a key-exchange event by asking the processor for keys, honoring the request's
 * ForceOffline flag, and loading the host response through the event's callbacks. No exception
 * leaves the handler. An MsrFailureException aborts the payment without logging, while any other
 * exception is logged as an error before aborting, and each case uses its own resource message.
 */
using System;
using MsrLib;
using MsrLib.Events;
using MsrLib.Logging;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class KeyExchangeEventHandler
    {
        internal static void OnPaymentEvent(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e) {
            if (transactionContext == null)
                throw new ArgumentNullException("transactionContext");
            if (e == null)
                throw new ArgumentNullException("e");

            try {
                HostResponseData keyExchangeResponse = transactionContext.Processor.RequestKeyExchange(transactionContext.Request, transactionContext.PaymentOperation, e, transactionContext.Request.ForceOffline);
                ((IKeyExchangeEventCallbacks)e.GetEventCallbacks()).LoadKeys(keyExchangeResponse);
            }
            catch (MsrFailureException) {
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.LoadKeys_Threw_MsrFailureException);
            }
            catch(Exception ex) {
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Error, "LoadKeys failed: {0}", ex);
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.LoadKeys_Raised_Unexpected_Exception);
            }
        }
    }
}
