/*
 * Handles a signature-data event from the payment operation. The captured signature is encoded in
 * the 308200 format and stored as base64 on the response and in the followup data. The response is
 * then marked as captured and no longer required, and the lane's UI is moved to Approved and shown
 * the signature.
 */
using System;
using MsrLib;
using MsrLib.Logging;
using MsrLib.SigCap;
using Newtonsoft.Json;

namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Class containing the MsrOperationEvent handler for a Request base64 encoded signature format event
    /// </summary>
    internal static class PaymentFlowSignatureDataEvent
    {
        internal static void OnPaymentEvent(PaymentFlowTransactionContext transactionContext, ISigCapData sigCapData)
        {
            if (transactionContext == null) { throw new ArgumentNullException("transactionContext"); }
            if (sigCapData == null) { throw new ArgumentNullException("sigCapData"); }

            SigCapDataEncoding encoder = new SigCapDataEncoding308200();
            // The byte count logged is that of the encoded data, not of the base64 text. The same
            // base64 string goes to both Response.Signature and FollowupData.
            byte[] encodedSig = encoder.Encode(sigCapData);
            transactionContext.Response.Signature = Convert.ToBase64String(encodedSig);
            transactionContext.Response.SignatureFormat = SignatureFormatType.sde308200;
            transactionContext.Response.SigCapDataObject = sigCapData;

            transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Info, "Signature data received ({0} bytes)", encodedSig.Length);
            UpdateFollowupSigCap(transactionContext, transactionContext.Response.Signature);
            transactionContext.Response.SigCaptured = true;
            transactionContext.Response.SignatureRequired = false;
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Approved);
            transactionContext.Lane.UpdateUISignature(sigCapData);
        }

        private static void UpdateFollowupSigCap(PaymentFlowTransactionContext transactionContext, string signatureData)
        {
            // FollowupData is created only when absent. An existing object is kept with its other
            // fields, and only SignatureData is overwritten.
            if (transactionContext.FollowupData == null)
            {
                transactionContext.FollowupData = new FollowupData();
            }

            transactionContext.FollowupData.SignatureData = signatureData;
        }
    }
}
