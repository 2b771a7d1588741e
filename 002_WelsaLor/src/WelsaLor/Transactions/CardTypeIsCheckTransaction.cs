/*
 * Runs a check payment on the lane's device. Run validates its arguments, starts the hybrid POS
 * request, links the request's cancellation token and builds a FreewayAuthorizeProcessor for the
 * current device. RunCheckTransaction opens a device transaction unless a flow manager already
 * holds one, and asks the customer to choose ACH if the request didn't say. It authorizes the
 * check and turns the check status into an error code and message. It then shows approved or
 * declined on the device and, on the ACH path, may capture a signature and send it as a followup.
 * The device transaction is ended in a finally block under the same condition that began it.
 */
using System;
using System.Linq;
using System.Threading;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using WelsaLor.Transactions;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions
{
    internal static class CardTypeIsCheckTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (lane == null)
            {
                throw new ArgumentNullException(nameof(lane));
            }

            lane.StartHybridPosRequest();

            // The linked token carries the caller's cancellation into the device prompts and
            // displays.
            var linkedCancelSource = CancellationTokenSource.CreateLinkedTokenSource(request.CancellationToken);

            using (var cancelReg = linkedCancelSource.Token.Register(x => linkedCancelSource.Cancel(false), null))
            {
                // With no current device, null properties are passed to build the identifier.
                var devId = MsrUtil.GetPoiDeviceIdentifier(lane.GetCurrentDevice()?.Properties);
                var fp = new FreewayAuthorizeProcessor(lane.Config, SusannaDmpClient.Instance, lane.Logger, devId);
                return RunCheckTransaction(request, fp, lane, linkedCancelSource.Token);
            }
        }

        private static TransactionResponse RunCheckTransaction(TransactionRequest request,
            IAuthorizeProcessor processor, SynolixLane lane, CancellationToken cancelToken)
        {
            var dev = lane.GetCurrentDevice();
            PoiDriver poiDriver = lane.CurrentPoiDriver;
            // Returns before the try block, so no transaction is begun and the finally block does
            // not run.
            if (dev == null || poiDriver == null)
            {
                return lane.GetDeviceDetachedResponse();
            }

            try
            {
                // Begins a device transaction only when no flow-managed one is active. The finally
                // block tests the same condition, so the begin and end calls pair up.
                if (dev != null && (lane.FlowManager == null || !lane.FlowManager.IsTransactionActive))
                    dev.BeginTransaction();

                // A null CheckAch means the caller has not decided between deposit and ACH.
                if (request.CheckAch == null)
                {
                    // A non-null result is a timeout or abort response. Null means carry on,
                    // whether or not a choice was made.
                    var checkAchUpdateResponse = UpdateCheckAchField(request, cancelToken, poiDriver, lane);
                    if (checkAchUpdateResponse != null)
                    {
                        // error or cancel
                        return checkAchUpdateResponse;
                    }

                    // Still null when the prompt is turned off, there is no driver, or the
                    // customer's answer was neither accepted nor one of the timeout codes.
                    if (request.CheckAch == null)
                    {
                        // No ACH acceptance option received - error response
                        lane.UpdateUIDeviceState(DeviceState.Error);
                        lane.UpdateUIDeviceState(DeviceState.Closed);

                        return new TransactionResponse
                        {
                            Decision = LaneValues.R,
                            ErrorCode = ErrorCode.CheckAchSelectionRequired,
                            Message = ResourceStrings.ResourceStrings.ACH_Acceptance_Selection_Is_Required
                        };
                    }
                }

                lane.UpdateUIDeviceState(DeviceState.Processing);

                poiDriver?.DisplayMessage(TransactionStatus.Processing, 1, cancelToken);

                // No card data is passed, only the entry mode and the "check" card type, which
                // marks this as a check authorization.
                var cse = new CardSwipeEvents()
                {
                    EntryMode = request.EntryMode,
                    CardType = "check"

                };

                var ard = processor.AuthorizePayment(request, null, cse, false);

                // The decision is cut to its first character, so a full decision word becomes one
                // letter, which the comparison with LaneValues.A below depends on.
                var response = new TransactionResponse
                {
                    ApprovedAmount = request.TransactionAmount,
                    RequestId = ard.RequestId,
                    ReceiptMessage = ard.receiptMessage,
                    NetworkLabel = ard.networkLabel,
                    NetworkProgramId = ard.networkProgramId,
                    AvsCode = ard.AvsCode,
                    LaneId = request.LaneId,
                    RequestType = request.TransactionType.ToString(),
                    ErrorCode = ard.ReasonCode,
                    Message = ard.HostResponseData.Message,
                    Decision = ard.Decision?.Substring(0, 1),
                    ProcessorCode = ard.HostResponseData.ProcessorResponseCode,
                    CheckApprovalCode = ard.check?.approvalCode,
                    ApprovalCode = ard.check?.approvalCode,
                    EntryMode = request.EntryMode,
                    SignatureRequired = false,
                    CheckCheckNumber = ard.check?.checkNumber,
                    CheckMerchantId = ard.check?.merchantId,
                    CheckTerminalId = ard.check?.terminalId,
                    CheckTraceId = ard.check?.traceId,
                    CheckTransactionStatus = ard.check?.transactionStatus,
                    CheckReturnFee = ard.check?.returnFee,
                    CheckReturnNote = ard.check?.returnNote,
                    CheckDenialRecordNumber = ard.check?.denialRecordNumber
                };

                // A null Decision means no reply from Freeway. The response becomes an "F"
                // decision with code 3122.
                if (ard.Decision == null)
                {
                    lane.FillErrorResponse(response, LaneValues.F, "3122", ResourceStrings.ResourceStrings.Unable_To_Reach_Freeway);
                }
                else if (ard.check?.transactionStatus == "0")
                {
                    response.ErrorCode = ErrorCode.CheckApprovedForDeposit;
                    response.Message = string.Format(ResourceStrings.ResourceStrings.Approved_Keep_Check_For_Deposit,
                        ard.check.approvalCode);
                }
                else if (ard.check?.transactionStatus == "1" && !request.CheckAch.Value)
                {
                    response.ErrorCode = ErrorCode.CheckApprovedForDeposit;
                    response.Message = string.Format(ResourceStrings.ResourceStrings.Approved_Keep_Check_For_Deposit,
                        ard.check.approvalCode);
                }
                else if (ard.check?.transactionStatus == "1")
                {
                    response.ErrorCode = ErrorCode.CheckApprovedForAch;
                    response.Message = string.Format(ResourceStrings.ResourceStrings.ACH_Approved_Void_Check,
                        ard.check.approvalCode);
                    response.SignatureRequired = true;
                }
                else if (ard.check?.transactionStatus == "4")
                {
                    // ??= keeps any message from the host and only fills in the default when there
                    // is none.
                    response.Message ??= ResourceStrings.ResourceStrings.Negative_Declined;
                }
                else if (ard.check?.transactionStatus == "3")
                {
                    response.Message ??= ResourceStrings.ResourceStrings.Risk_Declined;
                }
                else if (lane.Config.GetBoolSetting("check.convertFailureToCallCenter", true)
                        && (ard.Decision == LaneValues.FAILURE || ard.Decision == LaneValues.F)
                        && ard.ReasonCode != "289" && ard.ReasonCode != (string)ErrorCode.ForceOffline
                        && !LaneError.OFFLINEDECLINES.Contains(ard.ReasonCode))
                {
                    response.ErrorCode = ErrorCode.Referral;
                    response.Message ??= ResourceStrings.ResourceStrings.Referral_Or_Other_Error;
                }
                else
                {
                    response.Message ??= ResourceStrings.ResourceStrings.Referral_Or_Other_Error;
                }

                // Tests the possibly overwritten one-letter decision, so the "F" response from a
                // missing reply is shown as declined.
                if (response.Decision == LaneValues.A)
                {
                    lane.UpdateUIDeviceState(DeviceState.Approved);

                    // 1 sec delay when a signature follows, 3 seconds otherwise
                    var delayTime = 3000;
                    if (lane.Config.GetBoolSetting("check.requestAchSignatureOnDevice", true)
                        && response.SignatureRequired == true)
                    {
                        delayTime = 1000;
                    }

                    poiDriver?.DisplayMessage(TransactionStatus.Approved, delayTime, cancelToken);
                }
                else
                {
                    lane.UpdateUIDeviceState(DeviceState.Declined);
                    poiDriver?.DisplayMessage(TransactionStatus.Declined, 3000, cancelToken);
                }

                // Signature capture runs only on the ACH path (status "1" with ACH chosen), and
                // only with a driver and the on-device signature setting on.
                if (poiDriver != null
                    && lane.Config.GetBoolSetting("check.requestAchSignatureOnDevice", true)
                    && response.SignatureRequired == true)
                {
                    GetSignatureFromDevice(poiDriver, response, ard, cancelToken, request, processor, lane);
                }

                lane.UpdateUIDeviceState(DeviceState.Closed);

                return response;
            }
            finally
            {
                // close handled reader.
                if (dev != null && (lane.FlowManager == null || !lane.FlowManager.IsTransactionActive))
                    dev.EndTransaction();
            }
        }

        /// <summary>
        /// Returns null to let the check continue. It returns an error response only when the ACH
        /// prompt ends with code 3128 or 3137, and reports those as 3030 with the prompt's decision
        /// and message. CheckAch becomes true only when the customer's accepted answer is "Y". Any
        /// other accepted answer sets it to false.
        /// </summary>
        private static TransactionResponse UpdateCheckAchField(TransactionRequest req, CancellationToken cancelToken, PoiDriver poiDriver, SynolixLane lane)
        {
            if (!lane.Config.GetBoolSetting("check.requestAchDecisionOnDevice", true))
            {
                return null;
            }

            if (poiDriver != null)
            {
                lane.UpdateUIDeviceState(DeviceState.AwaitingAchAcceptance);
                var achTerms = lane.Config.GetStringSetting("check.achTerms");
                // The setting is in seconds. The default 90 becomes 90000 ms.
                var laneTimeout = lane.Config.GetIntSetting("laneTimeout", 90) * 1000;
                var decisionResponse = poiDriver.FormEntry_AchAcceptance(
                    achTerms,
                    laneTimeout,
                    cancelToken);

                if (decisionResponse != null
                    && decisionResponse.Decision == LaneValues.A)
                {
                    req.CheckAch = decisionResponse.data == "Y";
                }
                else
                {
                    // Any other failed or null answer falls through to return null with CheckAch
                    // unset, which the caller turns into CheckAchSelectionRequired.
                    if (decisionResponse?.ErrorCode == "3128"
                        || decisionResponse?.ErrorCode == "3137")
                    {
                        lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                        lane.UpdateUIDeviceState(DeviceState.Closed);
                        return lane.FillErrorResponse(decisionResponse.Decision, "3030", decisionResponse.Message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the final ACH terms with the return fee and note, and waits for a signature within
        /// the lane timeout. An accepted signature is stored on the response and in followup data,
        /// SignatureRequired is cleared, and the followup is sent. On 3128 or 3137 the UI moves to
        /// TimeOut and then Closed. Other failures leave SignatureRequired true on the response.
        /// </summary>
        private static void GetSignatureFromDevice(PoiDriver dev, TransactionResponse response, FigaroAuthorizeResponseData ard, CancellationToken cancelToken, TransactionRequest request, IAuthorizeProcessor processor, SynolixLane lane)
        {
            lane.UpdateUIDeviceState(DeviceState.AwaitingSignature);

            var achSignatureTerms = lane.Config.GetStringSetting("check.achFinalTerms");
            var laneTimeout = lane.Config.GetIntSetting("laneTimeout", 90) * 1000;
            // ard.check is non-null here because signature capture only follows status "1".
            var sigResponse = dev.FormEntry_AchSignature(
                achSignatureTerms,
                ard.check.returnFee,
                ard.check.returnNote,
                laneTimeout,
                cancelToken);

            if (sigResponse?.signature != null
                && sigResponse.Decision == LaneValues.A)
            {
                var followupData = new FollowupData();
                // The chained assignment puts the same signature on both the response and the
                // followup data.
                response.Signature = followupData.SignatureData = sigResponse.signature;
                response.SignatureFormat = sigResponse.sigFormat;
                response.SignatureRequired = false;
                lane.SendFollowup(followupData, request, response, processor);

                lane.UpdateUIDeviceState(DeviceState.Approved);
            }
            else
            {
                if (sigResponse?.ErrorCode == "3128"
                    || sigResponse?.ErrorCode == "3137")
                {
                    lane.FillErrorResponse(sigResponse.Decision, "3030", sigResponse.Message);
                    lane.UpdateUIDeviceState(DeviceState.TimeOut);
                    lane.UpdateUIDeviceState(DeviceState.Closed);
                }
            }
        }
    }
}
