using System;
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Class containing the MsrOperationEvent handler for a signature verification event
    /// </summary>
    internal static class VerifySignatureEventHandler
    {
        /// <summary>
        /// Every signature verification request is answered as verified at once; no check is made
        /// here.
        /// </summary>
        internal static void OnPaymentEvent(MsrOperationEventArgs e)
        {
            if (e == null) { throw new ArgumentNullException("e"); }

            ((IVerifySignatureEventCallbacks)e.GetEventCallbacks()).SignatureVerified(SignatureVerificationResult.SignatureVerified);
        }
    }
}
