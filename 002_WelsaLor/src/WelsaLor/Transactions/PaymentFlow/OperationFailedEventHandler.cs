/*
 * Turns a failed MSR operation event into the transaction's error response and the lane's UI
 * state. OnPaymentEvent copies the verification flags. ProcessOperationFailure then fills in
 * missing card details, records chip-decline action codes and attempts any required reversal.
 * HandleResult picks a handler for the result, and UpdateResponseMessage runs last to rewrite the
 * message, decision and code. Every step changes the shared transactionContext.Response and sends
 * states through transactionContext.Lane, so later steps see and can override what earlier ones
 * wrote.
 */
using System;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Extensions;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class OperationFailedEventHandler
    {
        /// <summary>
        /// Both arguments must be non-null, or ArgumentNullException is thrown before the context
        /// is touched. Closed is sent to the UI after any state the result handler sent, so the
        /// lane ends in Closed whenever processing returns normally.
        /// </summary>
        internal static void OnPaymentEvent(
            PaymentFlowTransactionContext transactionContext,
            MsrOperationEventArgs e)
        {
            if (transactionContext == null)
                throw new ArgumentNullException("transactionContext");
            if (e == null)
                throw new ArgumentNullException("e");
            transactionContext.Response.PinVerified = e.PinVerified;
            transactionContext.Response.DeviceVerified = e.ConsumerDeviceVerified;
            ProcessOperationFailure(transactionContext, e);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }

        /// <summary>
        /// Order matters here. Card details are filled before the result handler runs, and the
        /// reversal is attempted before the response is filled. UpdateResponseMessage comes last so
        /// it can override the decision and code that HandleResult set.
        /// </summary>
        private static void ProcessOperationFailure(
            PaymentFlowTransactionContext transactionContext,
            MsrOperationEventArgs e)
        {
            // EntryMode and MaskedCardNumber are taken from the event only when blank, so values
            // already on the response from earlier in the flow are kept.
            if (string.IsNullOrWhiteSpace(transactionContext.Response.EntryMode))
                transactionContext.Response.EntryMode = e.EntryMode;
            if (string.IsNullOrWhiteSpace(transactionContext.Response.MaskedCardNumber))
                transactionContext.Response.MaskedCardNumber = e.GetMaskedPan(6, 4);
            // InvalidChipCard is handled twice: the terminal action codes are copied here, and
            // HandleResult later routes the same result to OnChipDeclineError.
            if (e.Result == MsrOperationResult.InvalidChipCard)
                OnChipDecline(transactionContext);
            // A reversal runs only when the event asks for one and the request still holds a
            // tracker. If the tracker was cleared earlier, for example after an early response was
            // sent, no reversal happens.
            if (e.ReversalRequired && transactionContext.Request.ReversalTracker != null)
                TryReversal(transactionContext, e);
            HandleResult(transactionContext, e);
            UpdateResponseMessage(transactionContext, e);
        }

        /// <summary>
        /// Marks the response as a chip decline and copies the three TAC values from the payment
        /// state onto it.
        /// </summary>
        private static void OnChipDecline(PaymentFlowTransactionContext transactionContext)
        {
            transactionContext.Response.ChipDecline = true;
            transactionContext.Response.TACDenial = transactionContext.PaymentOperation.PaymentState.TACDenial;
            transactionContext.Response.TACOnline = transactionContext.PaymentOperation.PaymentState.TACOnline;
            transactionContext.Response.TACDefault = transactionContext.PaymentOperation.PaymentState.TACDefault;
        }

        /// <summary>
        /// Fills the tracker with a fixed comment and the event's reason code and chip data, then
        /// calls Reverse. Any exception from these steps is logged at Diagnostic level and
        /// swallowed, so a failed reversal does not stop the failure response from being built.
        /// </summary>
        private static void TryReversal(
            PaymentFlowTransactionContext transactionContext,
            MsrOperationEventArgs e)
        {
            try
            {
                transactionContext.Request.ReversalTracker.Comment = "MsrLib triggered";
                transactionContext.Request.ReversalTracker.VoidReasonCode = e.GetReversalReasonCodeString();
                transactionContext.Request.ReversalTracker.ChipData = e.GetChipDataString();
                transactionContext.Request.ReversalTracker.Reverse();
            }
            catch (Exception ex)
            {
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Diagnostic, "Exception occurred while trying to perform a reversal: {0}", (object)ex);
            }
        }

        /// <summary>
        /// Maps each result to one handler, and several results share a handler: both timeouts, the
        /// four device, INI, communication and port results, and PIN and MAC failures. A null
        /// Result is switched on as the enum's default value. Each handler calls FillErrorResponse
        /// with a decision letter, a numeric code and a message, and most also send a UI device
        /// state.
        /// </summary>
        private static void HandleResult(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            switch (e.Result.GetValueOrDefault())
            {
                case MsrOperationResult.CardBlockedEmv:
                    OnAppBlockedError(transactionContext, e);
                    break;
                case MsrOperationResult.CardBlocked:
                    OnCardBlockedError(transactionContext, e);
                    break;
                case MsrOperationResult.InvalidChipCard:
                    OnChipDeclineError(transactionContext, e);
                    break;
                case MsrOperationResult.ReadError:
                    OnReadError(transactionContext, e);
                    break;
                case MsrOperationResult.ChipError:
                    OnChipProblemError(transactionContext, e);
                    break;
                case MsrOperationResult.Timeout:
                case MsrOperationResult.GeneralTimeout:
                    OnTimeoutError(transactionContext, e);
                    break;
                case MsrOperationResult.BadRequest:
                    OnBadRequestError(transactionContext, e);
                    break;
                case MsrOperationResult.DeviceError:
                case MsrOperationResult.INIFailure:
                case MsrOperationResult.CommunicationError:
                case MsrOperationResult.OpenPortFailure:
                    OnDeviceError(transactionContext, e);
                    break;
                case MsrOperationResult.Aborted:
                    OnAbortedError(transactionContext, e);
                    break;
                case MsrOperationResult.DriverError:
                    OnDriverError(transactionContext, e);
                    break;
                case MsrOperationResult.HostDecline:
                    OnHostDeclineError(transactionContext, e);
                    break;
                case MsrOperationResult.HostOffline:
                    OnHostOfflineError(transactionContext, e);
                    break;
                case MsrOperationResult.PinEntryFailure:
                case MsrOperationResult.MacGenerationFailure:
                    OnMacOrPinError(transactionContext, e);
                    break;
                case MsrOperationResult.UserCancel:
                    OnUserCancelError(transactionContext, e);
                    break;
                case MsrOperationResult.CardRemoved:
                    OnCardRemovedError(transactionContext, e);
                    break;
                case MsrOperationResult.UnknownError:
                    OnUnknownError(transactionContext, e);
                    break;
                default:
                    OnDefaultError(transactionContext, e);
                    break;
            }
        }

        /// <summary>
        /// Blocked-application and blocked-card results differ only in their code, 3124 versus
        /// 3125. Both attach receipt chip data before filling the error.
        /// </summary>
        private static void OnAppBlockedError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3124", e.Result.Value.ToString());
        }

        private static void OnCardBlockedError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3125", e.Result.Value.ToString());
        }

        /// <summary>
        /// Besides the error fields, a chip decline also puts the serialized card data block into
        /// the response and shows ChipDecline on the UI.
        /// </summary>
        private static void OnChipDeclineError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3126", e.Result.Value.ToString());
            transactionContext.Response.CardData = PaymentFlowUtilities.GetCardData(transactionContext, e);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.ChipDecline);
        }

        /// <summary>
        /// A read error shares code 3127 with OnChipProblemError but attaches no receipt chip data
        /// and sends no UI state.
        /// </summary>
        private static void OnReadError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3127", e.Result.Value.ToString());
        }

        private static void OnChipProblemError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3127", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.ChipDecline);
        }

        private static void OnTimeoutError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3128", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.TimeOut);
        }

        private static void OnBadRequestError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "E", "3129", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.BadRequest);
        }

        /// <summary>
        /// NoDevice is shown and then Closed, so the lane passes through the no-device state before
        /// it is closed.
        /// </summary>
        private static void OnDeviceError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3121", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.NoDevice);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }

        /// <summary>
        /// Unlike the other handlers, this one replaces Response with whatever FillErrorResponse
        /// returns for a null response. Fields written earlier on the old Response are therefore
        /// absent unless FillErrorResponse sets them. The code is chosen by context flags:
        /// TimeoutError gives 3030, otherwise InvalidTransaction gives 3155, otherwise 3137.
        /// </summary>
        private static void OnAbortedError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.ErrorMessage))
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Diagnostic, "Aborting transaction because {0}", (object)e.ErrorMessage);
            if (transactionContext.TimeoutError)
            {
                transactionContext.Response = transactionContext.Lane.FillErrorResponse((TransactionResponse)null, "R", "3030", e.Result.Value.ToString());
            }
            else if (transactionContext.InvalidTransaction)
            {
                transactionContext.Response = transactionContext.Lane.FillErrorResponse((TransactionResponse)null, "R", "3155", e.Result.Value.ToString());
            }
            else
            {
                transactionContext.Response = transactionContext.Lane.FillErrorResponse((TransactionResponse)null, "R", "3137", e.Result.Value.ToString());
            }
        }

        private static void OnDriverError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // The message here is the localized Please_Try_Again text rather than the result name.
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3130", ResourceStrings.ResourceStrings.Please_Try_Again);
        }

        private static void OnHostDeclineError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // When offline approval is allowed, the approved amount is set to the requested
            // amount. The decline fields are still filled below, and UpdateResponseMessage decides
            // the final decision. Receipt chip data is attached only in chip mode.
            if (AuthorizeEventHandler.AllowOfflineApproval(transactionContext, e))
                transactionContext.Response.ApprovedAmount = transactionContext.Request.TransactionAmount;
            if (e.ChipMode)
                transactionContext.Response.ReceiptChipData = e.GetReceiptChipData(transactionContext.HostAuthResponse, transactionContext.ReturnAllEmvTags);
            // A Referral error code already on the response selects the voice-auth path. It fills
            // decision R with the host error code, or 3139 when the host gave none.
            if (transactionContext.Response.ErrorCode == ErrorCode.Referral)
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.VoiceAuthRequired);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", transactionContext.FigaroAuthResponse.HostErrorCode ?? "3139", ResourceStrings.ResourceStrings.Declined);
            }
            else
            {
                // The decision is the first character of the Figaro decision, and the code falls
                // back to 3138. The message uses the host's message when there is one, otherwise
                // the result name.
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, transactionContext.FigaroAuthResponse.Decision.Substring(0, 1), transactionContext.FigaroAuthResponse.HostErrorCode ?? "3138", transactionContext.HostAuthResponse.Message ?? e.Result.Value.ToString());
            }
        }

        private static void OnHostOfflineError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // Only the first matching check applies. MAC validation mode declines with the
            // MAC-offline message, and a debit card in sale mode declines as not supported; the
            // card type is lower-cased before comparing. A site-code lookup error only shows
            // Declined and leaves the response as it is. Anything else shows OffLine and fills
            // decision F with code 3131.
            if (transactionContext.TransactionState.ValidationMode == ValidationMode.Mac)
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3138", ResourceStrings.ResourceStrings.Freeway_MAC_Transaction_Not_Supported_Offline);
            }
            else if (e.CardType != null && e.CardType.ToLower().Equals("debit") && transactionContext.Request.TransactionMode == TransactionMode.SaleMode)
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3138", ResourceStrings.ResourceStrings.Transaction_Not_Supported);
            }
            else if (ErrorCode.IsSiteCodeLookupError(transactionContext.Response.ErrorCode))
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
            }
            else
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.OffLine);
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "F", "3131", e.Result.Value.ToString());
            }
        }

        private static void OnMacOrPinError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.BankErr);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3132", e.Result.Value.ToString());
        }

        private static void OnUserCancelError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.UserCancel);
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3133", e.Result.Value.ToString());
        }

        private static void OnCardRemovedError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // Card removal uses a fixed message instead of the result name. Like device and
            // unknown errors, it sends its own state followed by Closed.
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3134", ResourceStrings.ResourceStrings.Card_Removed_Prematurely);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Premature);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }

        /// <summary>
        /// Unknown and unmapped results produce the same 3135 response and the same Error then
        /// Closed states.
        /// </summary>
        private static void OnUnknownError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3135", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Error);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }

        private static void OnDefaultError(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            transactionContext.Lane.FillErrorResponse(transactionContext.Response, "R", "3135", e.Result.Value.ToString());
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Error);
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
        }

        /// <summary>
        /// Only the first matching branch runs. A non-null event error message replaces the message
        /// and nothing else changes. Either not-supported message forces decision R, code 3138 and
        /// the Declined state. When a reversal is required, an A decision keeps its code but its
        /// message becomes the upper-cased Declined text. Decisions starting with F are resolved
        /// through AllowOfflineApproval, and any remaining empty message is filled from the host
        /// response or the result name.
        /// </summary>
        private static void UpdateResponseMessage(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            if (e.ErrorMessage != null)
            {
                transactionContext.Response.Message = e.ErrorMessage;
            }
            else if (transactionContext.Response.Message?.Equals(ResourceStrings.ResourceStrings.Transaction_Not_Supported) ?? false)
            {
                transactionContext.Response.ErrorCode = "3138";
                transactionContext.Response.Decision = "R";
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
            }
            else if (transactionContext.Response.Message?.Equals(ResourceStrings.ResourceStrings.Freeway_MAC_Transaction_Not_Supported_Offline) ?? false)
            {
                transactionContext.Response.ErrorCode = "3138";
                transactionContext.Response.Decision = "R";
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
            }
            else if (e.ReversalRequired)
            {
                if (transactionContext.Response.Decision == "A")
                    transactionContext.Response.Message = ResourceStrings.ResourceStrings.Declined.ToUpper();
            }
            else if (transactionContext.Response != null && transactionContext.Response.Decision.Substring(0, 1) == "F" && AuthorizeEventHandler.AllowOfflineApproval(transactionContext, e))
            {
                transactionContext.Response.Message = ResourceStrings.ResourceStrings.Accepted.ToUpper();
                transactionContext.Response.ErrorCode = "3021";
                transactionContext.Response.Decision = "A";
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.OfflineApproval);
            }
            else if (transactionContext.Response != null && transactionContext.Response.Decision.Substring(0, 1) == "F" && !AuthorizeEventHandler.AllowOfflineApproval(transactionContext, e))
            {
                transactionContext.Response.Message = ResourceStrings.ResourceStrings.Declined.ToUpper();
                transactionContext.Response.ErrorCode = "3022";
                transactionContext.Response.Decision = "R";
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Declined);
            }
            else if (transactionContext.HostAuthResponse != null && transactionContext.HostAuthResponse.Message != null && transactionContext.Response.Message == null)
            {
                transactionContext.Response.Message = transactionContext.HostAuthResponse.Message;
            }
            else if (transactionContext.Response.Message == null)
            {
                // This is the last fallback: the result's enum name, or the default value's name
                // when Result is null.
                transactionContext.Response.Message = string.Format("{0}", (object)e.Result.GetValueOrDefault());
            }
        }
    }
}
