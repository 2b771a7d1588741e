/*
 * Runs one card payment on a lane's current device. Run checks the device and driver, builds a
 * processor and a disposable transaction context, then optionally prompts for a tip and a
 * donation, each of which adds to the request's TransactionAmount. RunPayment then opens a device
 * payment operation and blocks until it ends or times out. While it runs, each operation event
 * goes through OnPaymentEvent, which updates shared payment state and dispatches to per-event
 * handlers that fill the context's Response. LaneCancelLock lets several lanes share one
 * transaction so that only the first lane to take it proceeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PellaRen.AssetManagement;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Extensions;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Class that handles orchestrating a payment flow transaction using the passed in request/lane
    /// </summary>
    internal static class PaymentFlowTransaction
    {
        /// <summary>
        /// A tipPrompts value must split into exactly this many parts. GetTipPrompts throws
        /// otherwise, and PromptForTip reads indexes 0 to 2 of the result.
        /// </summary>
        private const int RequiredTipPromptCount = 3;
        private const int DefaultDonationPromptCount = 3;

        /// <summary>
        /// Run the transaction using the given request, returning a response containing the result
        /// </summary>
        /// <param name="request">Transaction request</param>
        /// <param name="lane">Susanna lane processing the request</param>
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane, LaneCancelLock compositeLaneCancelLock = null)
        {
            // A null compositeLaneCancelLock is the default for a single lane; OnPaymentEvent
            // skips its lock checks whenever the context's lock is null.
            if (request == null) { throw new ArgumentNullException("request"); }
            if (lane == null) { throw new ArgumentNullException("lane"); }

            // hybridPos is the negation of StartHybridPosRequest's result. The call is made before
            // the device checks, so it happens even when a detached response is returned below.
            bool hybridPos = !lane.StartHybridPosRequest();
            IMsrDeviceInstance device = lane.GetCurrentDevice();
            // A missing or disconnected device, or a null POI driver just below, ends the request
            // with the lane's detached response before any prompt is shown or context created.
            if (device == null || device.Disconnected)
            {
                // return an error from here if no device (or disconnected device) is selected.
                return lane.GetDeviceDetachedResponse();
            }

            PoiDriver poiDriver = lane.CurrentPoiDriver;
            if (poiDriver == null) { return lane.GetDeviceDetachedResponse(); }

            string poiDeviceIdentifier = MsrUtil.GetPoiDeviceIdentifier(lane.GetCurrentDevice()?.Properties);
            FreewayAuthorizeProcessor processor = new FreewayAuthorizeProcessor(lane.Config, SusannaDmpClient.Instance, lane.Logger, poiDeviceIdentifier);
            
            // The context is disposed when Run leaves this block on any path, including the error
            // returns below. The prompts and the payment all share its Request, Response and
            // flags.
            using (PaymentFlowTransactionContext transactionContext = new PaymentFlowTransactionContext(request, processor, lane, device, poiDriver, hybridPos, compositeLaneCancelLock))
            {
                // If appropriate, prompt for tip...
                // If not appropriate, gracefully return
                PromptForTip(transactionContext);
                // A tip prompt timeout sets TimeoutError. The lane then shows LaneTimeout followed
                // by Closed, and the request ends with error 3030 before any donation prompt or
                // payment.
                if (transactionContext.TimeoutError)
                {
                    lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    lane.UpdateUIDeviceState(DeviceState.Closed);
                    return transactionContext.Lane.FillErrorResponse("R", "3030", ResourceStrings.ResourceStrings.Lane_Timeout);
                }

                // If appropriate, prompt for donation...
                // If not appropriate, gracefully return
                PromptForDonation(transactionContext);
                // Same timeout handling for the donation prompt. By this point any tip has already
                // been added to TransactionAmount.
                if (transactionContext.TimeoutError)
                {
                    lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    lane.UpdateUIDeviceState(DeviceState.Closed);
                    return transactionContext.Lane.FillErrorResponse("R", "3030", ResourceStrings.ResourceStrings.Lane_Timeout);
                }

                // And perform the transaction
                try
                {
                    // Only the three device exception types below are turned into error responses.
                    // Any other exception from the payment run propagates to the caller after the
                    // context is disposed.
                    return RunPayment(transactionContext);
                }
                catch (MsrDeviceDisconnectedException)
                {
                    return transactionContext.Lane.FillErrorResponse("R", "3120", ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                catch (MsrDeviceBusyException)
                {
                    return transactionContext.Lane.FillErrorResponse("E", "3141", ResourceStrings.ResourceStrings.Device_Busy);
                }
                catch (MsrFailureException mfe)
                {
                    // The full exception is logged, then mapped to code 3121 with one of three
                    // messages: an unsupported entry mode for NotImplemented, the exception's own
                    // message for UnableToProcess, or a generic communication error otherwise.
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Error, "MsrFailureException: {0}", mfe);
                    if (mfe.OperationResult == MsrOperationResult.NotImplemented)
                    {
                        return transactionContext.Lane.FillErrorResponse(
                            "R",
                            "3121",
                            string.Format(ResourceStrings.ResourceStrings.Device_Does_Not_Support_The_Entry_Mode, transactionContext.Request.EntryMode)
                            );
                    }

                    if (mfe.OperationResult == MsrOperationResult.UnableToProcess)
                    {
                        return transactionContext.Lane.FillErrorResponse("R", "3121", mfe.Message);
                    }

                    return transactionContext.Lane.FillErrorResponse("R", "3121", ResourceStrings.ResourceStrings.Device_Comm_Error_Check_Retry);
                }
            }
        }

        private static void PromptForTip(PaymentFlowTransactionContext transactionContext)
        {
            // Request.PromptForTip overrides the promptForTip config setting, which defaults to
            // false. A verbal authorization code then turns prompting off regardless of either.
            bool shouldPromptForTip = (transactionContext.Request.PromptForTip != null ? transactionContext.Request.PromptForTip.Value : transactionContext.Lane.Config.GetBoolSetting("promptForTip", false));
            if (!string.IsNullOrEmpty(transactionContext.Request.VerbalAuthCode))
            {
                shouldPromptForTip = false;
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Warning, ResourceStrings.ResourceStrings.Prompting_For_Tip_Is_Disabled_With_Verbal_Authorization);
            }

            // A prompt is shown only for a sale-mode purchase with prompting on and no tip already
            // set. A null or zero TipAmount counts as no tip, so a request already carrying 2.00
            // skips the prompt.
            if (transactionContext.Request.TransactionMode == TransactionMode.SaleMode
                && transactionContext.Request.TransactionType == TransactionType.Purchase
                && shouldPromptForTip
                && (transactionContext.Request.TipAmount == null || transactionContext.Request.TipAmount == 0.00M))
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.AwaitingTip);

                // An invalid tipPrompts value throws here, outside the TimeoutException catch and
                // outside Run's try, so it propagates out of Run.
                int[] tipPrompts = GetTipPrompts(transactionContext);

                // Uses the same override pattern as the prompt flag, but pos.percentTip defaults
                // to true. The flag is set on each value and on the request.
                bool percentTip = (transactionContext.Request.PercentTip != null ? transactionContext.Request.PercentTip.Value : transactionContext.Lane.Config.GetBoolSetting("pos.percentTip", true));

                // laneTimeout is in seconds and is converted to milliseconds, so the default 90
                // gives 90000.
                PromptForTipRequest tipReq = new PromptForTipRequest
                {
                    Timeout = transactionContext.Lane.Config.GetIntSetting("laneTimeout", 90) * 1000,
                    CancellationToken = transactionContext.Request.CancellationToken,
                    BaseAmount = transactionContext.Request.TransactionAmount,
                    Value1 = new TipLabelAndValue(tipPrompts[0], percentTip),
                    Value2 = new TipLabelAndValue(tipPrompts[1], percentTip),
                    Value3 = new TipLabelAndValue(tipPrompts[2], percentTip),
                    PercentTip = percentTip,
                };

                try
                {
                    // The chosen tip is stored and added to the amount, so 50.00 with a 9.00 tip
                    // becomes 59.00. That total is the base for the donation prompt and for the
                    // payment.
                    decimal tipAmount = transactionContext.PoiDriver.PromptForTip(tipReq);
                    transactionContext.Request.TipAmount = tipAmount;
                    transactionContext.Request.TransactionAmount += tipAmount;
                }
                catch (TimeoutException)
                {
                    transactionContext.TimeoutError = true;
                    return;
                }
            }
        }

        private static void PromptForDonation(PaymentFlowTransactionContext transactionContext)
        {
            DonationPromptMethod promptMethod;
            decimal roundedValue = 0.00M;
            // ShouldPromptDonation sets both out values even when it returns false, so the initial
            // zero here is always replaced.
            if (ShouldPromptDonation(transactionContext, out promptMethod, out roundedValue))
            {
                // Sub in correct prompt method if flexible is turned on
                if (promptMethod == DonationPromptMethod.flexible)
                {
                    // flexible becomes flatamount when the computed round-up value is zero and
                    // roundup otherwise, so the request built below never carries flexible.
                    if (roundedValue == 0.00M)
                    {
                        promptMethod = DonationPromptMethod.flatamount;
                    }
                    else
                    {
                        promptMethod = DonationPromptMethod.roundup;
                    }
                }

                // BaseAmount already includes any tip added by PromptForTip.
                PromptForDonationRequest donationReq = new PromptForDonationRequest
                {
                    Timeout = transactionContext.Lane.Config.GetIntSetting("laneTimeout", 90) * 1000,
                    CancellationToken = transactionContext.Request.CancellationToken,
                    BaseAmount = transactionContext.Request.TransactionAmount,
                    PromptMethod = promptMethod,
                };

                // This fills Value1 to Value3 from config according to PromptMethod. It can throw
                // on an unparsable choice list, which is outside the timeout catch.
                FillDonationValue(donationReq, transactionContext, roundedValue);

                try
                {
                    // The returned amount is stored and added to TransactionAmount. The prompt
                    // method actually used is recorded by its enum name.
                    decimal donationAmount = transactionContext.PoiDriver.PromptForDonation(donationReq, transactionContext.Request, transactionContext.Lane);
                    transactionContext.Request.DonationAmount = donationAmount;
                    transactionContext.Request.TransactionAmount += donationAmount;
                    transactionContext.Request.DonationPromptMethod = donationReq.PromptMethod.ToString();
                }
                catch (TimeoutException)
                {
                    transactionContext.TimeoutError = true;
                    return;
                }
            }
        }

        private static int[] GetTipPrompts(PaymentFlowTransactionContext transactionContext)
        {
            // The request's TipPrompts is used when it has non-whitespace text; otherwise the
            // tipPrompts config setting is used. When both are blank, the fixed 15, 18 and 20 are
            // returned.
            string tipPrompts = string.IsNullOrWhiteSpace(transactionContext.Request.TipPrompts)
                ? transactionContext.Lane.Config.GetStringSetting("tipPrompts")
                : transactionContext.Request.TipPrompts;

            if (string.IsNullOrWhiteSpace(tipPrompts))
            {
                return new[] { 15, 18, 20 };
            }

            // For example, "10, 15,20" splits into three parts that trim to 10, 15 and 20.
            // "10,15", or a trailing comma as in "10,15,20,", gives a count other than 3 and
            // throws.
            string[] tipVals = tipPrompts.Split(',');
            if (tipVals.Length != RequiredTipPromptCount)
            {
                throw new Exception("Invalid value for setting tipPrompts (expected 3 values, got " + tipVals.Length + ")");
            }

            int[] retVal = new int[RequiredTipPromptCount];
            for (int i = 0; i < tipVals.Length; i++)
            {
                tipVals[i] = tipVals[i].Trim();
                // NumberStyles.None accepts digits only, so after trimming, "12.5" or "-5" fails.
                // The exception reports the 1-based position and the trimmed text.
                if (!int.TryParse(tipVals[i], NumberStyles.None, CultureInfo.InvariantCulture, out retVal[i]))
                {
                    throw new Exception(string.Format("Invalid value for setting tipPrompts: Unable to parse value #{0} ('{1}')", i + 1, tipVals[i]));
                }
            }

            return retVal;
        }

        private static void FillDonationValue(PromptForDonationRequest donationreq, PaymentFlowTransactionContext transactionContext, decimal roundupValue)
        {
            // The config values are read and the choice list is parsed on every call, whatever the
            // prompt method, so a malformed donation.definedChoiceValues throws even for roundup
            // or flatamount.
            string donationChoices = transactionContext.Lane.Config.GetStringSetting("donation.definedChoiceValues");
            decimal flatAmountValue = transactionContext.Lane.Config.GetDecimalSetting("donation.flatAmountValue", 0m);
            if (string.IsNullOrWhiteSpace(donationChoices))
            {
                // With no setting, the list "1, 2, 3" parses to the three choices 1, 2 and 3.
                donationChoices = "1, 2, 3";
            }
            string[] donationValues = donationChoices.Split(',');
            decimal[] arrestedValue = new decimal[donationValues.Length];
            for (int i = 0; i < donationValues.Length; i++)
            {
                donationValues[i] = donationValues[i].Trim();
                // AllowDecimalPoint with the invariant culture accepts "2.50" but rejects a sign,
                // a thousands separator or a comma as the decimal separator.
                if (!decimal.TryParse(donationValues[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out arrestedValue[i]))
                {
                    throw new Exception(string.Format("Invalid value for setting tipPrompts: Unable to parse value #{0} ('{1}')", i + 1, donationValues[i]));
                }
            }

            // roundup offers the single computed round-up value, and flatamount offers the
            // configured flat amount (default 0). definedchoice and any other method fill up to
            // three parsed choices.
            switch (donationreq.PromptMethod)
            {
                case DonationPromptMethod.roundup:
                    donationreq.Value1 = new DonationLabelAndValue(roundupValue);
                    break;
                case DonationPromptMethod.flatamount:
                    donationreq.Value1 = new DonationLabelAndValue(flatAmountValue);
                    break;
                case DonationPromptMethod.definedchoice:
                    PresetValueFill(arrestedValue, donationreq);
                    break;
                default:
                    PresetValueFill(arrestedValue, donationreq);
                    break;
            }
        }

        private static void PresetValueFill(decimal[] values, PromptForDonationRequest donationreq)
        {
            // Only lists of one to three values are used, in order. A list of four or more fills
            // nothing, leaving Value1 to Value3 as the request already had them. Split always
            // yields at least one element, so an empty list cannot reach here.
            switch (values.Length)
            {
                case 1:
                    donationreq.Value1 = new DonationLabelAndValue(values[0]);
                    break;
                case 2:
                    donationreq.Value1 = new DonationLabelAndValue(values[0]);
                    donationreq.Value2 = new DonationLabelAndValue(values[1]);
                    break;
                case 3:
                    donationreq.Value1 = new DonationLabelAndValue(values[0]);
                    donationreq.Value2 = new DonationLabelAndValue(values[1]);
                    donationreq.Value3 = new DonationLabelAndValue(values[2]);
                    break;
                default:
                    break;
            }
        }

        private static bool ShouldPromptDonation(PaymentFlowTransactionContext transactionContext, out DonationPromptMethod promptMethod, out decimal roundedValue)
        {
            // Prompting first needs DisableDonation to be unset or false and a driver that
            // supports donation.
            bool shouldPromptDonation = ((transactionContext.Request.DisableDonation == null || transactionContext.Request.DisableDonation == false) && transactionContext.PoiDriver.SupportsDonation);
            // The method (default definedchoice) and the round-up value are computed before the
            // decision, so the caller gets them even when no prompt follows.
            promptMethod = transactionContext.Lane.Config.GetEnumSetting(
                "donation.promptMethod",
                DonationPromptMethod.definedchoice);
            decimal roundTo = transactionContext.Lane.Config.GetDecimalSetting("donation.roundFormat", 0m);
            roundedValue = UtilityFuncs.RoundUpCalculation(
                roundTo,
                transactionContext.Request.TransactionAmount);

            if (shouldPromptDonation)
            {
                if (!string.IsNullOrWhiteSpace(transactionContext.Request.VerbalAuthCode))
                {
                    shouldPromptDonation = false;
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Trace, ResourceStrings.ResourceStrings.Donation_Prompt_Disabled_With_Verbal_Auth);
                }
                else
                {
                    // Grab min, unsigned and check it first
                    decimal minAmount = transactionContext.Lane.Config.GetDecimalSetting("donation.minTransAmount", 0m);
                    // A minimum of 0 or less means no minimum. With minTransAmount 5.00, an amount
                    // of 4.99 gets no prompt while exactly 5.00 does.
                    if (minAmount > 0 && (transactionContext.Request.TransactionAmount < minAmount))
                    {
                        shouldPromptDonation = false;
                    }
                    else if (promptMethod == DonationPromptMethod.roundup && roundedValue == 0.00M)
                    {
                        //we know by this point donation somewhere needs to be > 0, so if it still is, don't prompt
                        shouldPromptDonation = false;
                    }
                }
            }

            return shouldPromptDonation;
        }

        /// <summary>
        /// Opens the device payment operation and runs it synchronously until it finishes, is
        /// aborted or times out. It returns the context's Response as filled in by the event
        /// handlers, or a timeout error response. The finally block sets the UI device state to
        /// Closed on every exit.
        /// </summary>
        private static TransactionResponse RunPayment(PaymentFlowTransactionContext transactionContext)
        {
            // Set default tid/mid on the driver
            transactionContext.PoiDriver.SetMerchantAndTerminalIds(transactionContext.Request.StoreId, transactionContext.Request.TerminalId);

            // The options come from the POI driver for this request and are adjusted below. They
            // must be complete before OpenPaymentOperation receives them.
            PaymentOptions options = transactionContext.PoiDriver.GetPaymentOptions(transactionContext.Request, transactionContext.ClearLines, transactionContext.Lane);

            if (transactionContext.PoiDriver.StbHackNeeded())
            {
                options.ForceCardType = CardReadEventHandler.GetForcedCardType(transactionContext);
            }

            options.ValidationMode = transactionContext.Lane.ValidationMode;
            ValidationModeHelper.FillRequestSupplementalData(options, transactionContext.Request);

            // Only a null register number is replaced with the device default; an empty string is
            // kept.
            if (transactionContext.Request.RegisterNumber == null)
            {
                transactionContext.Request.RegisterNumber = transactionContext.Device.GetDefaultRegisterNumber();
            }

            // The operation is stored both on the context, where the event handlers read it, and
            // on the lane.
            transactionContext.PaymentOperation = transactionContext.Device.OpenPaymentOperation(options);
            transactionContext.Lane.SetPaymentOperation(transactionContext.PaymentOperation);

            try
            {
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Trace, "Beginning transaction");
                if (transactionContext.Request.CommerceIndicator == CommerceType.Internet || transactionContext.Request.CommerceIndicator == CommerceType.MOTO)
                {
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.EnterCardInfoPrompt);
                }
                else
                {
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.EnterTransactionAmountPrompt);
                }

                // TransactionState must exist before Begin, because OnPaymentEvent calls its
                // Update for every event except CardRead.
                transactionContext.TransactionState = new PaymentStateData
                {
                    ValidationMode = transactionContext.Lane.ValidationMode
                };

                // The handler is attached before Begin so that it is in place for the first event.
                // The lambda captures this context, which all handlers then share.
                transactionContext.PaymentOperation.Event += (object s, MsrOperationEventArgs e) => OnPaymentEvent(transactionContext, s, e);
                transactionContext.PaymentOperation.Begin();

                // Convert config int seconds value into millisecond int timeout for msrlib
                int requestTimeout = transactionContext.Lane.Config.GetIntSetting("laneTimeout", 90) * 1000;
                MsrOperationRunResult runResult;
                // While Run blocks, cancelling the request's token calls
                // MsrLibHelper.AbortOperation with the operation as state. Disposing the
                // registration after the block means a later cancellation no longer aborts
                // anything.
                using (CancellationTokenRegistration ctr = transactionContext.Request.CancellationToken.Register(MsrLibHelper.AbortOperation, transactionContext.PaymentOperation))
                {
                    // Run blocks until the operation ends. The followup call below runs whatever
                    // the result was, using FollowupData that handlers such as the signature
                    // handler may have set, or null.
                    runResult = transactionContext.PaymentOperation.Run(null, requestTimeout, true);
                    
                    //We've gone out to the device, so we need to send that followup request
                    transactionContext.Lane.SendFollowup(
                        transactionContext.FollowupData,
                        transactionContext.Request,
                        transactionContext.Response,
                        transactionContext.Processor);

                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Verbose, "Run() returned " + runResult.ToString());
                }

                // Aborted is treated the same as Timeout, as is a TimeoutError set during the run.
                // Whatever led to an aborted run is therefore reported with timeout code 3030.
                if (runResult == MsrOperationRunResult.Aborted || runResult == MsrOperationRunResult.Timeout || transactionContext.TimeoutError)
                {
                    transactionContext.TimeoutError = true;
                    // The current Response is first marked with 3030. The operation is then
                    // aborted and any reversal tracker is reversed. Finally the context's Response
                    // is replaced by a fresh 3030 response, which is what this method returns.
                    transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3030", ResourceStrings.ResourceStrings.Lane_Timeout);

                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
                    transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Lane_Timeout);
                    if (transactionContext.Request.ReversalTracker != null)
                    {
                        transactionContext.Request.ReversalTracker?.Reverse();
                    }

                    transactionContext.Response = transactionContext.Lane.FillErrorResponse(null, "R", "3030", ResourceStrings.ResourceStrings.Lane_Timeout);

                    try
                    {
                        // default(CancellationToken) means the request's token cannot cut this
                        // message short.
                        transactionContext.PoiDriver.DisplayMessage(TransactionStatus.Timeout, 5000, default(CancellationToken));
                    }
                    catch
                    {
                        // we don't want to hassle anyone over not being able to write a final message. Always should hit complete afterwards.
                    }
                }

                return transactionContext.Response;
            }
            finally
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
            }
        }

        /// <summary>
        /// Runs for each operation event. It first rejects an implausible masked track 2, then
        /// copies cashback, logs, updates payment state and dispatches by event type. Exceptions
        /// inside the dispatch are caught, logged as Fatal and turned into an abort with the
        /// ErrorRetry and then Closed UI states.
        /// </summary>
        private static void OnPaymentEvent(PaymentFlowTransactionContext transactionContext, object sender, MsrOperationEventArgs e)
        {
            if (e.Track2Masked != null)
            {
                // The text before '=' must be at least 12 characters and the text after it must
                // not be "0000000", or the read is rejected and the operation aborted. With no
                // '=', the counted length is 0 and the event is rejected. For example,
                // "123456789012=1234567" passes and "12345=1234567" does not.
                int piercedLen = e.Track2Masked.Substring(0, Math.Max(e.Track2Masked.IndexOf('='), 0)).Length;
                string last7 = e.Track2Masked.Substring(e.Track2Masked.IndexOf('=') + 1);
                if (piercedLen < 12 || last7.Equals("0000000"))
                {
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.BadRead);
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
                    transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Read_Card_Error);
                    return;
                }
            }

            try
            {
                // Only a positive cashback amount overwrites the request; null or zero leaves any
                // existing value in place.
                if (e.CashBackAmount != null && (e.CashBackAmount ?? 0.00M) > 0.00M)
                {
                    transactionContext.Request.CashBackAmount = e.CashBackAmount;
                }

                if (transactionContext.TraceInputEvents)
                {
                    SynolixLane.TraceOperationEvent(transactionContext.Lane.Logger, transactionContext.PaymentOperation, e);
                }
                else
                {
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Trace, "Input({0})", e.EventType);
                }

                // It is important that the PaymentState gets updated before any events that might
                // end the operation (end transaction, signature verified, etc), EXCEPT CardRead
                // because the DMP Review Request should occur AFTER the App Slots Selected have been stored
                if (e.EventType != MsrEventType.CardRead)
                {
                    transactionContext.TransactionState.Update(transactionContext.PaymentOperation, e);
                }

                switch (e.EventType)
                {
                    case MsrEventType.CardRead:
                        //cancel other pending transaction's business logic if necessary upon card read            
                        if (transactionContext.CompositeLaneCancelLock != null && !transactionContext.CompositeLaneCancelLock.TryLockAndCancel(transactionContext.Lane))
                        {
                            // After this abort the card-read handler below is still called,
                            // because no return follows.
                            transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Composite_Lane_Cancel);
                        }
                        CardReadEventHandler.OnPaymentEvent(transactionContext, e);
                        break;
                    case MsrEventType.BinmapLookupRequest:
                        //cancel other pending transaction's business logic if necessary upon card read            
                        if (transactionContext.CompositeLaneCancelLock != null && !transactionContext.CompositeLaneCancelLock.TryLockAndCancel(transactionContext.Lane))
                        {
                            transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Composite_Lane_Cancel);
                        }
                        CardReadEventHandler.HandleBinmapLookupRequest(transactionContext, e);
                        break;
                    case MsrEventType.SignatureData:
                        PaymentFlowSignatureDataEvent.OnPaymentEvent(transactionContext, e.SigCapData);
                        break;
                    case MsrEventType.KeyExchange:
                        KeyExchangeEventHandler.OnPaymentEvent(transactionContext, e);
                        break;
                    case MsrEventType.Authorize:
                        // don't proceed with this if we've locked out already
                        if (transactionContext.CompositeLaneCancelLock != null && !transactionContext.CompositeLaneCancelLock.TryLockAndCancel(transactionContext.Lane))
                        {
                            // A lane that lost the lock returns here without authorizing, and this
                            // path does not abort its operation.
                            return;
                        }
                        AuthorizeEventHandler.OnPaymentEvent(transactionContext, e);
                        break;
                    case MsrEventType.PaymentComplete:
                        PaymentCompleteEventHandler.OnPaymentEvent(transactionContext, e);
                        break;
                    case MsrEventType.OperationFailed:
                        OperationFailedEventHandler.OnPaymentEvent(transactionContext, e);
                        break;
                    case MsrEventType.VerifySignature:
                        // The handler shown reports the signature as verified without inspecting
                        // it.
                        VerifySignatureEventHandler.OnPaymentEvent(e);
                        break;
                    case MsrEventType.DeviceIdle:
                        DeviceIdleEventHandler.OnPaymentEvent(transactionContext.Lane);
                        break;
                    case MsrEventType.ProgressReport:
                        ProgressReportEventHandler.OnPaymentEvent(transactionContext.Lane, e);
                        break;
                    default:
                        DefaultEventHandler.OnPaymentEvent(transactionContext.Lane.Logger, e);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the operation sees the abort instead.
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Fatal, string.Format("Unhandled exception processing event {0} : {1}", e.EventType, ex));
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Error_Try_Again);

                transactionContext.Lane.UpdateUIDeviceState(DeviceState.ErrorRetry);
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
            }
        }
    }

    /// <summary>
    /// A class that handles locking access to outstanding cancellation tokens.  In a composite lane (multiple devices sharing on transaction)
    /// situation, this lets only the first lane proceed and cancels the transactions of all other lanes.
    /// </summary>
    internal class LaneCancelLock
    {
        /// <summary>
        /// Shared map from each lane in the composite transaction to the source that cancels that
        /// lane's transaction. This class never cancels the winning lane's own source.
        /// </summary>
        private Dictionary<SynolixLane, CancellationTokenSource> _ctsMap;
        //The first lane to acquire this lock
        private SynolixLane _firstLane;

        /// <summary>
        /// Contains the cancellation tokens of the transactions - this class will attempt to cancel all transactions not made on the original lane
        /// </summary>
        /// <param name="ctsMap">'Lane to CancellationTokenSource' map</param>
        internal LaneCancelLock(Dictionary<SynolixLane, CancellationTokenSource> ctsMap)
        {
            this._ctsMap = ctsMap;
        }

        /// <summary>
        /// Tries to acquire the lock for the given lane and cancels the transactions of all other lanes
        /// </summary>
        /// <param name="lane">Lane trying to acquire the lock</param>
        /// <returns>true if the passed-in lane is the first lane to acquire the lock, otherwise false</returns>
        internal bool TryLockAndCancel(SynolixLane lane)
        {
            // lock(this) serializes concurrent calls, so only one lane can be recorded as the
            // first.
            lock (this)
            {
                // With lanes A, B and C, if B calls first it is recorded, the sources of A and C
                // are cancelled, and true is returned. A later call from B cancels them again and
                // returns true, while any call from A or C returns false.
                if (this._firstLane == null || lane == this._firstLane)  //read: if this lock has not been acquired yet or has been acquired by the passed-in lane
                {
                    this._firstLane = lane;
                    foreach (KeyValuePair<SynolixLane, CancellationTokenSource> kvp in this._ctsMap)
                    {
                        if (kvp.Key != lane)
                        {
                            kvp.Value.Cancel();
                        }
                    }
                    return true;
                }
                return false;
            }
        }
    }
}
