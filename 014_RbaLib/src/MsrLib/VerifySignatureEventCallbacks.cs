using System;
using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// Callbacks of a VerifySignature event: completed once the caller gives its verdict.
    /// </summary>
    internal class VerifySignatureEventCallbacks : MsrEventResultCallbacks<SignatureVerificationResult>, IVerifySignatureEventCallbacks
    {
        public VerifySignatureEventCallbacks(IMsrOperation ownerOperation, IMsrLogger logger)
            : base(ownerOperation, logger)
        {
        }

        public SignatureVerificationResult Result { get { return _result; } }

        public void SignatureVerified(SignatureVerificationResult result)
        {
            SetResult(result, "SignatureVerified");
        }
    }
}
