/*
 * Captures a customer signature on the lane's current device and returns it Base64-encoded in a
 * transaction response. Run first checks the device, then opens a signature-capture operation and
 * blocks in op.Run until the operation finishes, times out or is aborted through the request's
 * cancellation token. During that wait, OnSigOpEvent is wired as the operation's event handler and
 * writes the encoded signature into the shared response. After Run returns, the code reads that
 * response to choose between timeout, captured and not captured, and updates the lane UI state on
 * each path.
 */
using MsrLib;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;
using System;
using System.Threading;

namespace WelsaLor.Transactions
{
    internal static class GetSignatureTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            lane.StartHybridPosRequest();

            lane.UpdateUIDeviceState(DeviceState.AwaitingSignature);

            SigCapOptions sigCapOptions = new SigCapOptions();
            // A configured signaturePrompt overrides the default text; a null or empty setting
            // falls back to "Please Sign".
            string prompt = lane.Config.GetStringSetting("signaturePrompt");
            if (string.IsNullOrEmpty(prompt))
                sigCapOptions.Prompt = "Please Sign";
            else
                sigCapOptions.Prompt = prompt;

            var device = lane.GetCurrentDevice();
            // A missing or disconnected device ends the request before any operation is opened,
            // and the UI gets NoDevice and then Closed.
            if (device == null || device.Disconnected)
            {
                lane.UpdateUIDeviceState(DeviceState.NoDevice);
                lane.UpdateUIDeviceState(DeviceState.Closed);
                return lane.FillErrorResponse(TransactionDecision.UnableToComplete.ToShortString(), ErrorCode.No_Device_Attached, ResourceStrings.ResourceStrings.No_Device_Attached);
            }
            else if (!device.IsFeatureSupported(MsrDeviceFeature.SigCap))
            {
                lane.UpdateUIDeviceState(DeviceState.Closed);
                return lane.FillErrorResponse(TransactionDecision.UnableToComplete.ToShortString(), ErrorCode.This_Device_Does_Not_Support_Signature_Capture, ResourceStrings.ResourceStrings.This_Device_Does_Not_Support_Signature_Capture);
            }

            // Created before the operation so the event-handler closure and the result checks
            // after Run share one instance.
            var sigResponse = new TransactionResponse();

            try
            {
                var op = device.OpenSigCapOperation(sigCapOptions);
                // The handler is attached before Begin and Run, so signature events raised by the
                // operation are written into sigResponse.
                op.Event += (op2, e) => OnSigOpEvent(op2, e, sigResponse);
                op.Begin();

                // Set a timeout of 90 seconds, or whatever setting was in the config for the lane. From Susanna Designs - page 15 / Transaction Sequence diagram
                int timeoutArgument = lane.Config.GetIntSetting("laneTimeout", 90) * 1000;

                MsrOperationRunResult opResult;
                // If the request is cancelled while op.Run blocks, the registration aborts the
                // operation through MsrLibHelper.AbortOperation; disposing the registration after
                // Run stops a later cancellation from calling it.
                using (request.CancellationToken.Register(MsrLibHelper.AbortOperation, op))
                {
                    opResult = op.Run(null, timeoutArgument, true);
                }

                // An aborted operation, such as one cancelled through the token, is reported the
                // same way as a timeout: Transaction_Timeout with the lane-timeout message.
                // Decision is not set on this path.
                if (opResult == MsrOperationRunResult.Aborted || opResult == MsrOperationRunResult.Timeout)
                {
                    sigResponse.SigCaptured = false;
                    sigResponse.ErrorCode = ErrorCode.Transaction_Timeout;
                    sigResponse.Message = ResourceStrings.ResourceStrings.Lane_Timeout;
                    lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    lane.UpdateUIDeviceState(DeviceState.Closed);
                    op.RequestAbort(ResourceStrings.ResourceStrings.Lane_Timeout);
                }
                else if (!String.IsNullOrEmpty(sigResponse.Signature))
                {
                    // A non-empty Signature means OnSigOpEvent received SignatureData while Run
                    // was blocking.
                    sigResponse.SigCaptured = true;
                    sigResponse.ErrorCode = ErrorCode.SignatureCaptured;
                    sigResponse.Message = ResourceStrings.ResourceStrings.Signature_Captured;
                    lane.UpdateUISignature(sigResponse.SigCapDataObject);
                    lane.UpdateUIDeviceState(DeviceState.Completed);
                }
                else
                {
                    // Run ended without a timeout or abort but no signature event arrived, so
                    // nothing was captured.
                    sigResponse.SigCaptured = false;
                    sigResponse.ErrorCode = ErrorCode.Signature_Not_Captured;
                    sigResponse.Message = ResourceStrings.ResourceStrings.Signature_Not_Captured;
                }

                // Closed is sent on every path that does not throw, so the timeout path reports
                // Closed twice.
                lane.UpdateUIDeviceState(DeviceState.Closed);

            }
            catch (MsrDeviceBusyException)
            {
                // A busy device gives an Error decision with Transaction_Cancelled and the
                // Device_Busy message. No UI state update is made on this path, and any other
                // exception propagates to the caller.
                sigResponse.Message = ResourceStrings.ResourceStrings.Device_Busy;
                sigResponse.Token = null;
                sigResponse.LaneId = lane.LaneId;
                sigResponse.Decision = TransactionDecision.Error.ToShortString();
                sigResponse.ErrorCode = ErrorCode.Transaction_Cancelled;
            }
            return sigResponse;
        }

        /// <summary>
        /// Only the signature data event is acted on. Other event types leave the response
        /// unchanged.
        /// </summary>
        private static void OnSigOpEvent(object a, MsrLib.MsrOperationEventArgs e, TransactionResponse sigResponse)
        {
            // The switch handles only two event types. Fallback and any event type without a case
            // fall through with no effect.
            switch (e.EventType)
            {
                case MsrEventType.Fallback:
                    // Not expected.
                    break;
                case MsrEventType.SignatureData:
                    var sigCapData = e.SigCapData;
                    // The capture data is encoded with the 308200 encoder and then Base64-encoded
                    // so it fits the string Signature field. SignatureFormat records which
                    // encoding was used.
                    var sigEncoder = new MsrLib.SigCap.SigCapDataEncoding308200();
                    var encodedSigCap = sigEncoder.Encode(sigCapData);
                    sigResponse.Signature = Convert.ToBase64String(encodedSigCap);
                    sigResponse.SignatureFormat = SignatureFormatType.sde308200;
                    // Keep reference to use to get Sig Cap Data Object.
                    sigResponse.SigCapDataObject = sigCapData;
                    // Serialize and Cache SigCapData Object 
                    SigDataFormatter.SerializeSigCapData(sigCapData);
                    break;
            }
        }
    }
}
