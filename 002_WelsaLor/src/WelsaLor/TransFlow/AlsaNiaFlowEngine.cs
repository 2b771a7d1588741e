using System.Threading.Tasks;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The payment flow engine behind the PaymentFlow state: beginRead/beginPayment start it, the POS
    /// answers its referral and signature callbacks, endPayment ends it.
    /// </summary>
    public interface AlsaNiaFlowEngine : IFlowEngine
    {
        string CurrentStateName { get; }

        bool IsBlockedByCallback { get; }

        PaymentFlowEngineCallback ActiveCallback { get; }

        BeginReadResponse BeginRead(BeginReadRequest request);

        BeginPaymentResponse BeginPayment(BeginPaymentRequest request);

        CompleteReferralResponse CompleteReferral(CompleteReferralRequest request);

        CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request);

        void Abort();

        Task EndAsync();
    }
}
