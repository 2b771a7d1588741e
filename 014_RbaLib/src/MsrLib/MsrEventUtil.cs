/*
 * Fills MsrOperationEventFields at the end of a payment by turning authorization outcomes into an
 * event type, an MsrOperationResult and, for failures, a reversal reason code. Each public Fill
 * method sets NotificationType to OneWay, writes into the fields object it was given and returns
 * that same object. FillPaymentFailedEventFields, and the obsolete cancel variant that converts
 * old reasons and delegates to it, read the host authorization status from PaymentState and may
 * update its AuthorizationStatus. Their output therefore depends on what has already been recorded
 * there.
 */
using System;
using MsrLib.Logging;

namespace MsrLib
{
    internal static class MsrEventUtil
    {
        [Obsolete("old v1.0 interface")]
        static MsrOperationResult ConvertPaymentCancelReason(PaymentCancelReason reason)
        {
            // Translates each old cancel reason to one result. Any value without a case becomes
            // UnknownError.
            switch (reason)
            {
                case PaymentCancelReason.AppBlocked: return MsrOperationResult.AppBlocked;
                case PaymentCancelReason.CardBlocked: return MsrOperationResult.CardBlocked;
                case PaymentCancelReason.CardRemoved: return MsrOperationResult.CardRemoved;
                case PaymentCancelReason.ChipDeclined: return MsrOperationResult.ChipDecline;
                case PaymentCancelReason.ChipProblem: return MsrOperationResult.ChipProblem;
                case PaymentCancelReason.MacMismatch: return MsrOperationResult.MacMismatch;
                case PaymentCancelReason.Timeout: return MsrOperationResult.UserTimeout;
                case PaymentCancelReason.Unknown: return MsrOperationResult.UnknownError;
                case PaymentCancelReason.Unspecified: return MsrOperationResult.Unspecified;
                case PaymentCancelReason.UserCancel: return MsrOperationResult.UserCancel;
                case PaymentCancelReason.SignatureReject: return MsrOperationResult.SignatureReject;

                default:
                    return MsrOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Fill out the v1.0 error information, using the v1.1, all-in-one-step formatter.
        /// 
        /// Also updates paymentState.AuthorizationStatus.
        /// </summary>
        /// <param name="reason">Reason that the payment is being returned (v1.0 error-style values).  If ChipAdvice, the host status will tell whether or not the advice is taken.</param>
        [Obsolete("old v1.0 interface")]
        public static MsrOperationEventFields FillPaymentCancelEventFields(IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f, PaymentCancelReason reason)
        {
            return FillPaymentFailedEventFields(logger, paymentState, f, ConvertPaymentCancelReason(reason));
        }


        /// <summary>
        /// Marks the event as a failure, then chooses a reversal reason code by reason. The code is
        /// written to ReversalReasonCode only when hostAttempted is set, the host approved online,
        /// or the authorization is an offline approval; otherwise f keeps its earlier value. For
        /// example, UserCancel with host status NotAttempted, no pending keys and no offline
        /// approval computes "error" but leaves ReversalReasonCode untouched.
        /// </summary>
        public static MsrOperationEventFields FillPaymentFailedEventFields(IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f, 
            MsrOperationResult reason, 
            bool overrideChipDeclineIfOffline = true)
        {
            f.NotificationType = MsrEventNotificationType.OneWay;
            f.EventType = MsrEventType.OperationFailed;
            f.Result = reason;

            bool hostAttempted = false;
            string codeSent;

            switch (reason)
            {
                // For a chip decline, the reported result depends on the host status. NotAttempted
                // and OnlineApproval become a local ChipDecline, and Offline becomes HostOffline
                // unless overrideChipDeclineIfOffline is false. The online decline and referral
                // statuses become HostDecline, and any other status keeps ChipDecline. For
                // example, OnlineApproval gives Local, ChipDecline and, through the OnlineApproval
                // test below, ReversalReasonCode "chipaac".
                case MsrOperationResult.ChipDecline:
                    codeSent = "chipaac";

                    var hostAuth = paymentState.HostAuthorizationStatus;
                    switch (hostAuth)
                    {
                        case HostAuthorizationStatus.NotAttempted:
                        case HostAuthorizationStatus.OnlineApproval:
                            // Mark the state as a local decline and report ChipDecline
                            paymentState.AuthorizationStatus = AuthorizationStatus.Local;
                            f.Result = MsrOperationResult.ChipDecline;
                            break;
                        case HostAuthorizationStatus.Offline:
                            if (overrideChipDeclineIfOffline)
                            {
                                f.Result = MsrOperationResult.HostOffline;
                            }
                            break;

                        case HostAuthorizationStatus.OnlineDecline:
                        case HostAuthorizationStatus.OnlineReferral:
                        case HostAuthorizationStatus.OnlineDeclineInvalidPIN:
                        case HostAuthorizationStatus.OnlineDeclineTryContact:
                        case HostAuthorizationStatus.OnlineDeclineTryElevateCVM:
                            f.Result = MsrOperationResult.HostDecline;
                            break;
                    }
                    break;

                case MsrOperationResult.MacMismatch:
                    hostAttempted = true; /* c.f. host decline */
                    codeSent = "badmac";
                    break;

                case MsrOperationResult.SignatureReject:
                    hostAttempted = true; /* c.f. host decline */
                    codeSent = "chipaac";
                    paymentState.AuthorizationStatus = AuthorizationStatus.Local;
                    break;

                // Every other reason is logged at Critical level with code "error". Unspecified,
                // or the enum's default value, is reported as UnknownError so the result is not
                // left unset.
                default:
                    logger.LogMessage(MsrLogLevel.Critical, "Reversal reason code for {0} is 'error'", reason.ToString());

                    if (reason == MsrOperationResult.Unspecified || reason == default(MsrOperationResult))
                    {
                        f.Result = MsrOperationResult.UnknownError;
                    }

                    codeSent = "error";
                    break;
            }

            // Pending new keys replace the code chosen above with "badmac" and force it to be
            // written, for every reason except HostDecline.
            if (paymentState.NewKeysPending && reason != MsrOperationResult.HostDecline)
            {
                hostAttempted = true;
                codeSent = "badmac";
            }

            if (hostAttempted || paymentState.HostAuthorizationStatus == HostAuthorizationStatus.OnlineApproval || paymentState.AuthorizationStatus.IsOfflineApproval())
            {
                f.ReversalReasonCode = codeSent;
            }

            return f;
        }
        
        /// <summary>
        /// Only the host response decides the outcome. An approved response becomes SaleComplete
        /// with Success, and its amount is replaced by the host's approved amount. Otherwise
        /// Online, referral and the online decline statuses map to HostDecline, Offline maps to
        /// HostOffline, and anything else maps to UnknownError.
        /// </summary>
        public static MsrOperationEventFields FillAuthorizeResultEventFields(MsrOperationEventFields f, HostResponseData hrd)
        {
            f.NotificationType = MsrEventNotificationType.OneWay;

            bool approved = hrd.IsApproved;
            f.EventType = approved ? MsrEventType.SaleComplete : MsrEventType.OperationFailed;
            
            MsrOperationResult result;
            if (approved)
            {
                result = MsrOperationResult.Success;

                // Force approved amount to be what the host authorized
                f.TransactionAmount = hrd.ApprovedAmount;
            }
            else
            {
                switch (hrd.AuthorizationResult)
                {
                    case AuthorizationStatus.Offline:
                        result = MsrOperationResult.HostOffline;
                        break;
                    case AuthorizationStatus.Online:
                    case AuthorizationStatus.OnlineReferral:
                    case AuthorizationStatus.OnlineDeclineInvalidPIN:
                    case AuthorizationStatus.OnlineDeclineTryContact:
                    case AuthorizationStatus.OnlineDeclineTryElevateCVM:
                        result = MsrOperationResult.HostDecline;
                        break;
                    default:
                        result = MsrOperationResult.UnknownError;
                        break;
                }
            }

            f.Result = result;
            return f;
        }
        
        /// <summary>
        /// A failure is reported only when the event is not in chip mode and the final
        /// authorization is not approved. In chip mode, PaymentComplete with Success is reported
        /// whatever the authorization status.
        /// </summary>
        public static MsrOperationEventFields FillPaymentCompleteEventFields(IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f)
        {
            f.NotificationType = MsrEventNotificationType.OneWay;

            AuthorizationStatus finalAuth = paymentState.AuthorizationStatus;
            
            if (!f.ChipMode && !finalAuth.IsApproved())
            {
                f.EventType = MsrEventType.OperationFailed;

                switch (finalAuth)
                {
                    case AuthorizationStatus.Offline:
                        f.Result = MsrOperationResult.HostOffline;
                        break;
                    case AuthorizationStatus.Online:
                    case AuthorizationStatus.OnlineReferral:
                    case AuthorizationStatus.OnlineDeclineInvalidPIN:
                    case AuthorizationStatus.OnlineDeclineTryContact:
                    case AuthorizationStatus.OnlineDeclineTryElevateCVM:
                        f.Result = MsrOperationResult.HostDecline;
                        break;
                    // This status has a case here but none in FillAuthorizeResultEventFields,
                    // where it would map to UnknownError.
                    case AuthorizationStatus.OnlineDeclineBadMac:
                        f.Result = MsrOperationResult.MacMismatch;
                        break;

                    // Unexpected statuses are logged and returned as UnknownError. The event type
                    // has already been set to OperationFailed above.
                    default:
                        logger.LogMessage(MsrLogLevel.Critical, "Driver generated a v1.0 PaymentComplete event for an unexpected AuthorizationStatus: {0}", finalAuth.ToString());
                        f.Result = MsrOperationResult.UnknownError;
                        return f;
                }

                return f;
            }

            // True only for an offline approval, and false for every other status, including
            // non-approved statuses reached in chip mode.
            f.IsMerchantApproval = (finalAuth == AuthorizationStatus.OfflineApproval);
            f.EventType = MsrEventType.PaymentComplete;
            f.Result = MsrOperationResult.Success;
            return f;
        }
    }
}
