/*
 * Finishes a successful MSR payment operation on the shared transaction context. OnPaymentEvent
 * copies chip data and verification flags onto the response, then takes one of two paths. If host
 * authorization was never attempted, it runs now. Otherwise the lane is marked approved, capture
 * and receipt data are set, follow-up chip data is recorded and any signature is forwarded. When
 * pos.returnEarlyApproval is on, the response is sent at once and the reversal tracker is
 * released.
 */
using System;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Extensions;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class PaymentCompleteEventHandler
    {
        internal static void OnPaymentEvent(
          PaymentFlowTransactionContext transactionContext,
          MsrOperationEventArgs e)
        {
            if (transactionContext == null)
                throw new ArgumentNullException("transactionContext");
            if (e == null)
                throw new ArgumentNullException("e");
            transactionContext.Response.ChipData = e.GetChipDataString();
            transactionContext.Response.PinVerified = e.PinVerified;
            transactionContext.Response.DeviceVerified = e.ConsumerDeviceVerified;
            // The event's SignatureRequired is used only if nothing set the value earlier.
            if (transactionContext.Response.SignatureRequired == null)
                transactionContext.Response.SignatureRequired = e.SignatureRequired;
            if (transactionContext.PaymentOperation.PaymentState.HostAuthorizationStatus == HostAuthorizationStatus.NotAttempted)
            {
                HandleHostAuthorizationNotAttempted(transactionContext, e);
            }
            else
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Approved);
                var isSigReq = e.SignatureRequired;
                // && binds tighter than ||, so the flag is set for sale mode or for a chip
                // transaction whose signature flag is explicitly false. A null signature flag
                // counts as true here.
                if(!isSigReq.GetValueOrDefault(true) && e.ChipMode || transactionContext.Request.TransactionMode == TransactionMode.SaleMode)
                    transactionContext.Response.authAndCaptureOnly = true;

                if (e.ChipMode)
                {
                    var sendFollowUpForAll = ConfigurationManagerEx.GetBooleanSetting("sendChipDataFollowUpForEmv", false);
                    transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);

                    // Follow-up chip data is gathered only for auth-only requests, or for every
                    // chip transaction when sendChipDataFollowUpForEmv is true. The event must
                    // also not be a merchant approval, and the final chip data must differ from
                    // OriginalChipData.
                    if (transactionContext.Request.TransactionMode == TransactionMode.AuthOnly
                        || sendFollowUpForAll)
                    {
                        if (e.IsMerchantApproval.GetValueOrDefault() == false
                            && !String.Equals(transactionContext.Response.OriginalChipData, transactionContext.Response.ChipData))
                        {
                            UpdateFollowupMsrResults(transactionContext, e);
                        }
                    }
                }
                if (e.SigCapData != null)
                    PaymentFlowSignatureDataEvent.OnPaymentEvent(transactionContext, e.SigCapData);
            }
            if (transactionContext.Lane.Config.GetBoolSetting("pos.returnEarlyApproval", false)
                && !transactionContext.Request.FramedMessage.ResponseSent)
            {
                // After a successful send, the tracker is disposed if it is IDisposable and then
                // set to null. The failure path's TryReversal needs a tracker, so it then has
                // nothing to reverse. A send failure is logged at Info and the response stays
                // unsent.
                try
                {
                    transactionContext.Request.FramedMessage.SendResponse(transactionContext.Response, transactionContext.Lane.Logger);
                    if (transactionContext.Request.ReversalTracker != null)
                    {
                        (transactionContext.Request.ReversalTracker as IDisposable)?.Dispose();
                        transactionContext.Request.ReversalTracker = null;
                    }
                }
                catch (Exception ex)
                {
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Info, "Error Sending response back early, will attempt again when the payment completes.  Error: {0}", (object)ex);
                }
            }
        }

        private static void UpdateFollowupMsrResults(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // Returns early when the driver supports offline chip approval and MsrUtil.IsChipTC
            // accepts the Base64-decoded OriginalChipData.
            if (transactionContext.PoiDriver.SupportsOfflineChipApproval && !String.IsNullOrEmpty(transactionContext.Response.OriginalChipData) && MsrUtil.IsChipTC(new ChipData(Convert.FromBase64String(transactionContext.Response.OriginalChipData))))
                return;

            // FollowupData is created before the checks below, so it can exist without chip data.
            // Chip data is stored only if element 0x9F27 holds exactly one byte with bit 0x40 set:
            // a byte 0x40 is stored, a byte 0x80 is not.
            if (transactionContext.FollowupData == null) transactionContext.FollowupData = new FollowupData();
            var terminalVerificationResults = e.ChipData[0x9F27];
            if (terminalVerificationResults == null || terminalVerificationResults.Value == null ||
                terminalVerificationResults.Value.Length != 1)
                return;
            if ((terminalVerificationResults.Value[0] & 0x40) == 0)
                return;
            transactionContext.FollowupData.ChipData = e.GetChipDataString();
        }

        /// <summary>
        /// An InvalidChipCard result skips ProcessAuthorizeRequest and ends in Declined. Otherwise
        /// authorization runs. In MAC validation mode, a ForceOffline or OfflineDecline code is
        /// turned into R and 3138 with the MAC-offline message; anything else is shown Approved.
        /// Receipt chip data is read after authorizing, so any host response left on the context is
        /// included, and Closed is always sent last.
        /// </summary>
        private static void HandleHostAuthorizationNotAttempted(
          PaymentFlowTransactionContext transactionContext,
          MsrOperationEventArgs e)
        {
            transactionContext.Response.EntryMode = e.EntryMode;
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Processing);
            var exceedsBouncerLimit = e.Result.HasValue && e.Result.Value == MsrOperationResult.InvalidChipCard;
            if (!exceedsBouncerLimit)
                AuthorizeEventHandler.ProcessAuthorizeRequest(transactionContext, e);
            transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);

            if (exceedsBouncerLimit)
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
            }
            else if (transactionContext.TransactionState.ValidationMode == ValidationMode.Mac && (transactionContext.Response.ErrorCode == ErrorCode.ForceOffline || transactionContext.Response.ErrorCode == ErrorCode.OfflineDecline))
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3138", ResourceStrings.ResourceStrings.Freeway_MAC_Transaction_Not_Supported_Offline);
            }
            else
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Approved);
            }
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }
    }
}
