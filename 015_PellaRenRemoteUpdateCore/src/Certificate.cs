/*
 * Validates the signing-trust settings from a RusConfiguration and caches them in static
 * properties that the signature chain checks in Cryptography read later. Both issuer names must be
 * non-blank, and the root certificate string must decode from Base64 into an X509 certificate;
 * each failure throws ConfigurationErrorsException. Until this runs, SignatureRoot is null and
 * every signature check returns false.
 */
using PellaRen.RemoteUpdateCore.Configuration;
using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace PellaRen.RemoteUpdateCore
{
    public static class Certificate
    {
        public static string SignatureRootIssuer
        {
            get;
            private set;
        }
        public static string SignatureIntermediateIssuer
        {
            get;
            private set;
        }
        public static X509Certificate2 SignatureRoot
        {
            get;
            private set;
        }
        public static void AssertValidCertificateString(RusConfiguration rusConfig)
        {
            if (string.IsNullOrWhiteSpace(rusConfig.SignatureRootCertificateIssuer))
            {
                throw new ConfigurationErrorsException("Invalid signature root certificate issuer");
            }
            // The root issuer is stored before the intermediate issuer is checked, so a later
            // throw leaves the earlier properties already set.
            Certificate.SignatureRootIssuer = rusConfig.SignatureRootCertificateIssuer;
            if (string.IsNullOrWhiteSpace(rusConfig.SignatureIntermediateCertificateIssuer))
            {
                throw new ConfigurationErrorsException("Invalid signature intermediate certificate issuer");
            }
            Certificate.SignatureIntermediateIssuer = rusConfig.SignatureIntermediateCertificateIssuer;
            try
            {
                // A decode or parse failure, including a null string, is rethrown as a
                // configuration error that keeps the original exception as its inner exception.
                Certificate.SignatureRoot = new X509Certificate2(Convert.FromBase64String(rusConfig.SignatureRootCertificate));
            }
            catch (Exception innerException)
            {
                throw new ConfigurationErrorsException("Invalid signature root certificate string: " + rusConfig.SignatureRootCertificate, innerException);
            }
        }
    }
}
