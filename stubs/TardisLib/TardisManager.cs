// Stands in for TardisManager of TardisLib (outside code). This machine's Tardis RSA key pair lives in
// the framework's machine RSA key store under TardisServiceParameters.KeyContainerName (under Mono a
// file-backed store). DecryptToken posts the token with the key pair's public half to the Tardis
// service at ServiceUrl (SOAP 1.1); the service answers with the account number encrypted to that
// public key (RSA OAEP, base64), which is decrypted here with the private key.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace TardisLib
{
    public class TardisManager
    {
        const int KeySize = 2048;
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tardis = "urn:tardis";

        readonly TardisServiceParameters _parameters;

        public TardisManager(TardisServiceParameters parameters)
        {
            _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        /// <summary>Writes the key container's state, public key and a check of the key pair.</summary>
        public void GetKeyInformation(TextWriter output)
        {
            using (var rsa = OpenKeys())
            {
                if (rsa == null)
                {
                    output.WriteLine("No Tardis keys in key container " + _parameters.KeyContainerName);
                    return;
                }
                output.WriteLine("Tardis key container: " + _parameters.KeyContainerName + " (machine key store)");
                output.WriteLine("Key size: " + rsa.KeySize + " bits");
                byte[] blob = rsa.ExportCspBlob(false);
                using (var sha = SHA256.Create())
                    output.WriteLine("Public key SHA-256: " + BitConverter.ToString(sha.ComputeHash(blob)).Replace("-", ":"));
                output.WriteLine("Public key: " + rsa.ToXmlString(false));
                if (_parameters.ValidationPassword != null)
                {
                    byte[] check = rsa.Decrypt(rsa.Encrypt(Encoding.UTF8.GetBytes(_parameters.ValidationPassword), true), true);
                    output.WriteLine("Key pair valid: " + (Encoding.UTF8.GetString(check) == _parameters.ValidationPassword ? "yes" : "no"));
                }
            }
        }

        /// <summary>
        /// Creates the key pair. Existing keys are kept unless regenerate is set, in which case they
        /// are replaced.
        /// </summary>
        public void GenerateKeys(bool regenerate, TextWriter output)
        {
            using (var existing = OpenKeys())
            {
                if (existing != null && !regenerate)
                {
                    output.WriteLine("Tardis keys already exist; they were kept");
                    GetKeyInformation(output);
                    return;
                }
            }
            DeleteKeys();
            using (var rsa = new RSACryptoServiceProvider(KeySize, Csp(CspProviderFlags.UseMachineKeyStore)))
                rsa.PersistKeyInCsp = true;
            output.WriteLine(regenerate ? "Tardis keys regenerated" : "Tardis keys generated");
            GetKeyInformation(output);
        }

        /// <summary>Removes the key container from the key store, if it is there.</summary>
        public void DeleteKeys()
        {
            using (var rsa = OpenKeys())
            {
                if (rsa == null)
                    return;
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        /// <summary>
        /// Asks the Tardis service for the card behind a token. Network failures surface as WebException.
        /// </summary>
        public TardisResponse DecryptToken(TardisDecryptRequest request)
        {
            using (var rsa = OpenKeys())
            {
                if (rsa == null)
                    throw new InvalidOperationException("No Tardis keys in key container " + _parameters.KeyContainerName);
                RSAParameters key = rsa.ExportParameters(false);

                var envelope = new XDocument(new XElement(Soap + "Envelope",
                    new XElement(Soap + "Body",
                        new XElement(Tardis + "DecryptToken",
                            new XElement(Tardis + "clientId", request.ClientId ?? ""),
                            new XElement(Tardis + "storeId", request.StoreId ?? ""),
                            new XElement(Tardis + "terminalId", request.TerminalId ?? ""),
                            new XElement(Tardis + "token", request.Token ?? ""),
                            new XElement(Tardis + "referenceId", request.ReferenceId ?? ""),
                            new XElement(Tardis + "keyModulus", Convert.ToBase64String(key.Modulus)),
                            new XElement(Tardis + "keyExponent", Convert.ToBase64String(key.Exponent))))));
                byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));

                var http = (HttpWebRequest)WebRequest.Create(_parameters.ServiceUrl);
                http.Method = "POST";
                http.ContentType = "text/xml; charset=utf-8";
                http.Headers["SOAPAction"] = "\"urn:tardis/DecryptToken\"";
                http.ContentLength = body.Length;
                using (Stream s = http.GetRequestStream())
                    s.Write(body, 0, body.Length);

                XDocument reply;
                using (var response = (HttpWebResponse)http.GetResponse())
                using (Stream s = response.GetResponseStream())
                    reply = XDocument.Load(s);

                XElement answer = reply.Descendants(Tardis + "DecryptTokenResponse").FirstOrDefault()
                    ?? throw new InvalidDataException("Tardis reply holds no DecryptTokenResponse");
                var result = new TardisResponse
                {
                    reasonCode = (string)answer.Element(Tardis + "reasonCode"),
                    responseMessage = (string)answer.Element(Tardis + "responseMessage")
                };
                XElement data = answer.Element(Tardis + "responseData");
                if (data != null)
                {
                    string account = (string)data.Element(Tardis + "accountNumber");
                    result.responseData = new TardisResponseData
                    {
                        accountNumber = string.IsNullOrEmpty(account) ? account
                            : Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(account), true)),
                        expMonth = (int?)data.Element(Tardis + "expMonth") ?? 0,
                        expYear = (int?)data.Element(Tardis + "expYear") ?? 0
                    };
                }
                return result;
            }
        }

        CspParameters Csp(CspProviderFlags flags)
        {
            return new CspParameters { KeyContainerName = _parameters.KeyContainerName, Flags = flags };
        }

        /// <summary>The key pair of the container, or null when the container does not exist.</summary>
        RSACryptoServiceProvider OpenKeys()
        {
            try
            {
                return new RSACryptoServiceProvider(Csp(CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey));
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
