using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// SignatureVerifyCompleted of the mock device: the caller's verdict on the signature.
    /// </summary>
    public class MockVerifySignatureResultEventArgs : EventArgs
    {
        public MockVerifySignatureResultEventArgs(SignatureVerificationResult result)
        {
            Result = result;
        }

        public SignatureVerificationResult Result { get; private set; }
    }
}
