/*
 * Fallback for payment events that have no dedicated handler: after null checks it only logs a
 * warning naming the event type and gives the event no response.
 */
using System;
using MsrLib;
using MsrLib.Events;
using MsrLib.Logging;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class DefaultEventHandler
    {
        internal static void OnPaymentEvent(IMsrLogger logger, MsrOperationEventArgs e) {
            if(logger == null)
                throw new ArgumentNullException("logger");
            if(e == null)
                throw new ArgumentNullException("e");
            logger.LogMessage(MsrLogLevel.Warning, string.Format("Input event '{0}' was unhandled", e.EventType));
        }
    }
}
