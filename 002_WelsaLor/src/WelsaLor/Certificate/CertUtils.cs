using System.Security.Cryptography.X509Certificates;
using Atlas.Utilities;
using Microsoft.Win32;

namespace WelsaLor.Certificate
{
    /// <summary>
    /// The service's own TLS certificate: kept in the LocalMachine\My store, with its thumbprint
    /// recorded under the FCC registry key so the TLS listeners can find it.
    /// </summary>
    public static class CertUtils
    {
        private const string FccKey = @"HKEY_LOCAL_MACHINE\Software\Pellaren\FreewayCommerceConnect";
        private const string ThumbprintValue = "TLSCertificateThumbprint";

        /// <summary>
        /// The thumbprint recorded in the registry, or null when none is.
        /// </summary>
        public static string GetThumbPrint()
        {
            string thumbprint = EasyRegistry.GetValueAsString(FccKey, ThumbprintValue, null,
                RegistryView.Default, RegistryOptions.None, RegistryValueOptions.None);
            return string.IsNullOrEmpty(thumbprint) ? null : thumbprint;
        }

        public static bool IsCertInReg()
        {
            return GetThumbPrint() != null;
        }

        /// <summary>
        /// Adds the certificate to LocalMachine\My and records its thumbprint.
        /// </summary>
        public static void SaveCertToRegKey(X509Certificate2 cert)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
            EasyRegistry.SetValue(FccKey, ThumbprintValue, cert.Thumbprint, RegistryValueKind.String,
                RegistryView.Default, RegistryOptions.None, null);
        }
    }
}
