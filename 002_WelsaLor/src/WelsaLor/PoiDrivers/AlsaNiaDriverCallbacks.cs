using System.Threading;
using System.Threading.Tasks;
using WelsaLor.TransFlow;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// What the payment driver asks of its flow engine while a payment runs: a referral decision and a
    /// signature verdict from the POS.
    /// </summary>
    public interface AlsaNiaDriverCallbacks
    {
        Task<PaymentReferralResult> CallForAuthorizationAsync(PaymentDriverEvent referralData, CancellationToken cancellationToken);

        Task<SignatureResult> VerifySignatureAsync(PaymentDriverEvent verifySignatureData, CancellationToken cancellationToken);
    }
}
