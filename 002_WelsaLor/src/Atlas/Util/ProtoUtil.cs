using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using HttpMachine;
using System.IO;
using System.IO.Compression;
using Org.BouncyCastle.Utilities.IO.Pem;

namespace Atlas.Util
{
	/// <summary>
	/// This class contains general utility functions
	/// </summary>
	static class ProtoUtil
	{
		private const string PEM_CERT_MAGIC = "-----BEGIN CERTIFICATE-----";

		public static X509Certificate2[] DecodeX509CertificateList(string certstr)
		{
			if (string.IsNullOrEmpty(certstr))
				return null;
			
			List<X509Certificate2> certs = new List<X509Certificate2>();
			
			// PEM input is detected only by the exact header at position 0, so leading whitespace
			// sends the text to the Base64 branch.
			if (certstr.StartsWith(PEM_CERT_MAGIC))
			{
				PemReader pr = new PemReader(new StringReader(certstr));
				PemObject pob;
				while ((pob = pr.ReadPemObject()) != null)
				{
					// Any PEM block other than a certificate, such as a key, aborts the whole
					// load.
					if (pob.Type != "CERTIFICATE")
						throw new Exception("Expected CERTIFICATE, found " + pob.Type);
					
					certs.Add(new X509Certificate2(pob.Content));
				}
			}
			else
			{
				// Otherwise each non-empty line must hold one complete Base64 DER certificate.
				foreach (string b64encoded_x509 in certstr.Split(new char[] { '\r', '\n' }))
				{
					if (string.IsNullOrEmpty(b64encoded_x509))
						continue;

					certs.Add(new X509Certificate2(Convert.FromBase64String(b64encoded_x509)));
				}
			}

			return certs.ToArray();
		}

        public static bool LooksLikeHttpMethod(byte[] bytes)
        {
            /* For a possible HTTP request, we can glean the HTTP method from the first few
             * bytes.  Valid HTTP methods should all being with the pattern /[A-Z]{3,} /
             * (i.e. Three or more upper case letters followed by a space).
             *
             * We can use this info to try to tell from inspecting the contents of the byte
             * packet whether it's an HTTP+SSL request or an ordinary o' HTTP request. */
            if (bytes.Length < 4)
                return false;

            // Accepts exactly three uppercase letters and a space, or four uppercase letters. For
            // example, "GET " and "POST" pass, while "get " and a TLS record's first bytes fail.
            for (int i = 0; i < 4; ++i) {
                char ch = (char)bytes[i];
                if (ch >= 'A' && ch <= 'Z') {
                    continue;
                } else if (ch == ' ' && i == 3) {
                    break;
                }

                return false;
            }
            
            return true;
        }
	}
}
