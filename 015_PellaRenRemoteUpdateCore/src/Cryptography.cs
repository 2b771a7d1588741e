/*
 * Checks a file or stream against an expected SHA-256 hash or a detached CMS signature. Signature
 * checks hash the content, treat the hash bytes as the signed content, verify the signature, and
 * then require at least two signers. Each signer's certificate chain must match the pinned root
 * and the issuer names stored in the Certificate class, so
 * Certificate.AssertValidCertificateString must have run first. Every signature failure is
 * reported as false rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PellaRen.RemoteUpdateCore
{
    public static class Cryptography
    {
        public static bool VerifyHash(string fileFullPath, string base64Hash)
        {
            // Compares Base64 text ordinally; a null expected hash never matches, because the
            // computed string is never null.
            return Convert.ToBase64String(ComputeSha256Hash(fileFullPath)) == base64Hash;
        }

        public static bool VerifyHash(Stream fileStream, string base64Hash)
        {
            return Convert.ToBase64String(ComputeSha256Hash(fileStream)) == base64Hash;
        }

        public static bool VerifySignature(string fileFullPath, string base64Signature)
        {
            return VerifySignatureFromHash(ComputeSha256Hash(fileFullPath), base64Signature);
        }

        public static bool VerifySignature(Stream fileStream, string base64Signature)
        {
            return VerifySignatureFromHash(ComputeSha256Hash(fileStream), base64Signature);
        }

        internal static bool VerifySignatureFromHash(byte[] fileHash, string base64Signature)
        {
            try
            {
                var signature = Convert.FromBase64String(base64Signature);
                // The content is detached, so the signature blob carries no content and must have
                // been made over these exact hash bytes, not over the raw file.
                var signedCms = new SignedCms(new ContentInfo(fileHash), true);
                signedCms.Decode(signature);
                signedCms.CheckHash();
                // Passing true checks only the cryptographic signatures and skips the platform's
                // trust validation; trust is decided by IsValidSigningCertificateChain instead.
                signedCms.CheckSignature(true);

                // A single valid signer is not enough: with one SignerInfo this returns false, and
                // with two or more, every signer must pass the chain check.
                return signedCms.SignerInfos.Count >= 2 && signedCms.SignerInfos.Cast<SignerInfo>().All(
                    signerInfo => IsValidSigningCertificateChain(signerInfo, signedCms));
            }
            catch (Exception)
            {
                // Bad Base64, a tampered signature, a null root certificate and similar failures
                // all end here as false.
                return false;
            }
        }

        private static bool IsValidSigningCertificateChain(SignerInfo signerInfo, SignedCms signedCms)
        {
            var signingCertificate = signerInfo.Certificate;

            bool isRootCertValid = false;
            bool isIntermediateCertValid = false;
            bool isSignerCertValid = false;

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Lets the chain build even when the root is not in the machine's trusted store;
                // the root is instead pinned by thumbprint below.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                // Validity is checked at the signed signing time when one is present, so a
                // certificate that has since expired still verifies content signed while it was
                // valid.
                chain.ChainPolicy.VerificationTime = GetVerificationTime(signerInfo, DateTime.UtcNow);
                // Certificates embedded in the signature let Build find the intermediate
                // certificate without the local stores.
                chain.ChainPolicy.ExtraStore.AddRange(signedCms.Certificates);

                if (chain.Build(signingCertificate))
                {
                    // Each element must match one of three roles: the pinned root, the
                    // intermediate by subject and issuer, or the signer by thumbprint and issuer.
                    // Any other certificate clears all flags and stops the loop. For example, a
                    // chain of signer, intermediate and root sets all three flags, while a chain
                    // with an extra certificate fails.
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        if (element.Certificate.Thumbprint == Certificate.SignatureRoot.Thumbprint)
                        {
                            isRootCertValid = true;
                        }
                        else if (element.Certificate.Subject.Equals(Certificate.SignatureIntermediateIssuer) &&
                                 element.Certificate.Issuer.Equals(Certificate.SignatureRootIssuer))
                        {
                            isIntermediateCertValid = true;
                        }
                        else if (element.Certificate.Thumbprint == signingCertificate.Thumbprint &&
                                 element.Certificate.Issuer.Equals(Certificate.SignatureIntermediateIssuer))
                        {
                            isSignerCertValid = true;
                        }
                        else
                        {
                            isRootCertValid = false;
                            isIntermediateCertValid = false;
                            isSignerCertValid = false;
                            break;
                        }
                    }
                }
                // If Build fails, all flags stay false and the signer is rejected.
                return isRootCertValid && isIntermediateCertValid && isSignerCertValid;
            }
        }

        public static byte[] ComputeSha256Hash(string fileFullPath)
        {
            using (var fileStream = File.OpenRead(fileFullPath))
            {
                return ComputeSha256Hash(fileStream);
            }
        }

        /// <summary>
        /// Reads from the stream's current position to its end; the caller keeps ownership and
        /// disposes it.
        /// </summary>
        public static byte[] ComputeSha256Hash(Stream fileStream)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(fileStream);
            }
        }

        private static DateTime GetVerificationTime(SignerInfo signerInfo, DateTime defaultTime)
        {
            // The OID is the PKCS #9 signing-time attribute; only the first such attribute and its
            // first value are used.
            var signingTimes =
                signerInfo.SignedAttributes.OfType<CryptographicAttributeObject>()
                    .Where(x => x.Oid.Value == "1.2.840.113549.1.9.5")
                    .ToArray();

            if (signingTimes.Count() > 0)
            {
                var values = signingTimes[0].Values.OfType<Pkcs9SigningTime>().ToArray();
                if (values.Count() > 0)
                {
                    return values[0].SigningTime;
                }
            }

            // With no signing-time attribute, validity is checked at the time the caller passed,
            // which is the current UTC time.
            return defaultTime;
        }
    }
}
