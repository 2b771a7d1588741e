// Stands in for the Tardis token-decryption service of the gateway (SOAP 1.1, namespace urn:tardis,
// action urn:tardis/DecryptToken): DecryptToken looks the token up among those the stand-in issued
// and answers with the account number encrypted to the caller's RSA public key (OAEP, SHA-1,
// base64) and the expiry; reasonCode 100 on success, 231 for a token it did not issue.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FreewayGateway
{
    public static class TardisService
    {
        public const string Namespace = "urn:tardis";

        /// <summary>DecryptToken(clientId, storeId, terminalId, token, referenceId, keyModulus, keyExponent) -> DecryptTokenResponse.</summary>
        public static XElement DecryptToken(XElement request)
        {
            XNamespace ns = Namespace;
            string token = Text(request, "token");
            string modulus = Text(request, "keyModulus"), exponent = Text(request, "keyExponent");

            string reason, message;
            XElement data = null;
            if (token == null || modulus == null || exponent == null)
            {
                reason = Authorizer.ReasonInvalidField;
                message = "Missing token or key";
            }
            else if (!TokenVault.TryGet(token, out TokenVault.Card card))
            {
                reason = Authorizer.ReasonInvalidAccount;
                message = "Unknown token";
            }
            else
            {
                byte[] encrypted;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(modulus),
                        Exponent = Convert.FromBase64String(exponent),
                    });
                    encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(card.Pan), true);
                }
                reason = Authorizer.ReasonSuccess;
                message = "Token decrypted";
                data = new XElement(ns + "responseData",
                    new XElement(ns + "accountNumber", Convert.ToBase64String(encrypted)),
                    new XElement(ns + "expMonth", card.ExpMonth),
                    new XElement(ns + "expYear", card.ExpYear));
            }
            return new XElement(ns + "DecryptTokenResponse",
                new XElement(ns + "reasonCode", reason),
                new XElement(ns + "responseMessage", message),
                data);
        }

        private static string Text(XElement parent, string localName)
        {
            string value = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
