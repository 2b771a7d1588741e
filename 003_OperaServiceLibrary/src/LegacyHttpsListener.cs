/*
 * Adds TLS to the HTTP listener. On start, it looks up a certificate by thumbprint in the local
 * machine's personal store. Every connection stream is then created with that certificate and the
 * configured sslProtocols.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WelsaLor.Utilities;
namespace OperaServiceLibrary
{
    class LegacyHttpsListener : LegacyHttpListener
    {
      public string sslCertificateThumbprint { get; set; }
      X509Certificate2 cert { get; set; }
      public SslProtocols sslProtocols { get; set; }

      protected override void OnStart()
      {
        X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        // Passing false means the match is not limited to certificates that validate.
        var result = store.Certificates.Find(X509FindType.FindByThumbprint, sslCertificateThumbprint, false);

        // If the lookup fails, cert stays null, so every later CreateStream throws and no
        // connection is served over TLS.
        if (result.Count == 0)
        {
          logger.LogMessage(null, "Info", "Failed to find SSL certificate; not starting SSL services");
          return; // No SSL for you!
        }

        cert = result[0];
      }

      protected override NetworkStreamEx CreateStream(Socket socket)
      {
        if (cert == null)
          throw new Exception("No SSL Certificate available");
        return new NetworkStreamEx(socket, cert, 0, sslProtocols);
      }
    }
}
