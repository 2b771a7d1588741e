/*
 * Event callbacks that also let the host report a signature verification result.
 */
namespace MsrLib {
    public interface IVerifySignatureEventCallbacks : IMsrEventCallbacks
    {
        void SignatureVerified(SignatureVerificationResult result);

    }

}
