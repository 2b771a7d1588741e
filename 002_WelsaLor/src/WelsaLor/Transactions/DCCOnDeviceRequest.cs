using System;
using WelsaLor.Transactions.PaymentFlow;

namespace WelsaLor.Transactions
{
    /// <summary>
    /// The RunDccAndCapture transaction: the card is read on the lane's device, the currency
    /// conversion is looked up and offered on that device (the payment flow's card-read step with
    /// DCCHandler), and the payment is then captured in the chosen currency.
    /// </summary>
    internal static class DCCOnDeviceRequest
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            // The offer is what this request is for, so it is made whatever the request's own flag says.
            request.PromptForDcc = true;
            return PaymentFlowTransaction.Run(request, lane);
        }
    }
}
