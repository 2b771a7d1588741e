/*
 * Base for TCP listener services that serve TLS. On start it resolves a certificate thumbprint,
 * looks it up in the local machine personal store and refuses to start if nothing is found. Each
 * socket is then wrapped in a NetworkStreamEx using that certificate and TLS 1.2.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using WelsaLor.Util;
using WelsaLor.Certificate;

namespace WelsaLor.Utilities
{
    public abstract class TcpListenerServiceEx : TcpListenerService
    {
        public string ConfigKeyPrefix { get; private set; }

        public TcpListenerServiceEx(string configKeyPrefix)
        {
            ConfigKeyPrefix = configKeyPrefix;
        }

        protected override void OnStart()
        {
            var thumbprint = GetThumprint();

            if (thumbprint != null)
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                // OpenExistingOnly makes the open fail rather than create a missing store.
                store.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so an expired or untrusted certificate with a matching
                // thumbprint is still accepted.
                var certs = store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumbprint, false);

                if (certs.Count == 0)
                {
                    throw new InvalidOperationException("Failed to find SSL certificate; not starting SSL services for " + ConfigKeyPrefix);
                }

                _cert = certs[0];
            }
            else
            {
                throw new InvalidOperationException("No SSL certificate selected for " + ConfigKeyPrefix);
            }

            // _cert is assigned before base.OnStart runs, and CreateStream reads it.
            base.OnStart();
        }

        private string GetThumprint()
        {
            // A prefix "x" reads the setting "x.sslThumbprint"; an empty or absent value falls
            // back to CertUtils.
            string thumbprint = ConfigurationManagerEx.GetStringSetting(ConfigKeyPrefix + ".sslThumbprint", null);

            // If thumbprint is not specified separately, then use SSL.
            return (string.IsNullOrEmpty(thumbprint)) ?
                CertUtils.GetThumbPrint() : thumbprint;
        }

        protected override NetworkStreamEx CreateStream(Socket socket)
        {
            return new NetworkStreamEx(socket, _cert, 0, SslProtocols.Tls12);
        }

        private X509Certificate2 _cert;
    }
}
