/*
 * Routes a transaction request to the lane method that handles its request type, as derived by
 * GetTransactionRequestType, and returns that method's response unchanged. Each named type maps to
 * exactly one lane method. Every other value falls to the payment flow, including any request type
 * added without a case here.
 */
using System;

namespace WelsaLor.Transactions
{
    public static class TransactionDispatcher
    {
        /// <summary>
        /// The TransactionDispatcher will call the correct Lane's method to handle the provided transaction request type
        /// </summary>
        public static TransactionResponse Dispatch(TransactionRequest request, IDispatchableLane lane)
        {
            // Both arguments are checked before the request type is read, so neither the type
            // lookup nor any lane method receives a null.
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            TransactionResponse transactionResponse;

            var transactionRequestType = request.GetTransactionRequestType();

            switch (transactionRequestType)
            {
                // Transactions
                case TransactionRequestType.DccInquiryOnly:
                    transactionResponse = lane.RunDccInquiryOnlyTransaction(request);
                    break;
                case TransactionRequestType.Inquiry:
                    transactionResponse = lane.RunInquiryTransaction(request);
                    break;
                case TransactionRequestType.CreateTokenOnly:
                    transactionResponse = lane.RunCreateTokenOnlyTransaction(request);
                    break;
                case TransactionRequestType.ForceDeviceUpdate:
                    transactionResponse = lane.RunForceDeviceUpdateTransaction(request);
                    break;
                case TransactionRequestType.CardTypeIsCheck:
                    transactionResponse = lane.RunCardTypeIsCheckTransaction(request);
                    break;
                case TransactionRequestType.CardRead:
                    transactionResponse = lane.RunCardReadTransaction(request);
                    break;
                case TransactionRequestType.GetSignature:
                    transactionResponse = lane.RunGetSignatureTransaction(request);
                    break;

                // Support Methods
                case TransactionRequestType.SupportDeviceInfo:
                    transactionResponse = lane.RunSupportDeviceInfoTransaction(request);
                    break;
                case TransactionRequestType.SupportDeviceReset:
                    transactionResponse = lane.RunSupportDeviceResetTransaction(request);
                    break;
                case TransactionRequestType.RunDccAndCapture:
                    // RunDccAndCapture maps to RunDCCOnDeviceRequest, whose name differs from the
                    // request type; DccInquiryOnly is a separate type routed to a different lane
                    // method.
                    transactionResponse = lane.RunDCCOnDeviceRequest(request);
                    break;

                // Process Regular/Unspecified
                default:
                    // The default branch covers regular and unspecified requests as well as any
                    // type without its own case, so a new request type that has no case here runs
                    // as a payment.
                    transactionResponse = lane.RunPaymentFlowTransaction(request);
                    break;
            }

            return transactionResponse;
        }
    }
}
