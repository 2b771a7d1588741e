/*
 * Referral event callbacks: generic and authorize callbacks plus a way to set the referral result.
 */
namespace MsrLib {
    interface IReferralEventCallbacks : IMsrEventCallbacks, IAuthorizeEventCallbacks
    {
        void SetReferralResult(HostResponseData responseData);
    }
}
