// Stands in for the CardStor token vault (Submit) and the Tempoe tokenizer (Tokenize) behind the
// wsdl proxies CardStorService and FreewayService: reads the card from the SOAP call and answers
// with the token CardData derives from it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;

namespace FreewayGateway
{
    public static class TokenServices
    {
        public const string CardStorNamespace = "http://cardstor.example/";
        public const string TempoeNamespace = "http://freeway.example/";

        private static readonly XmlSerializer TokenInformationSerializer = new XmlSerializer(typeof(TokenInformation),
            new XmlRootAttribute("tokenInformation") { Namespace = CardStorNamespace });
        private static long _sequence;

        /// <summary>CardStorService.Submit(CardStorRequest) -> SubmitResponse/SubmitResult (a CardStorResponse).</summary>
        public static XElement Submit(XElement submit)
        {
            XElement request = Child(submit, "request");
            XElement card = Child(request, "card");
            XElement pos = Child(request, "pos");
            string track2 = Text(pos, "track2"), track1 = Text(pos, "track1");
            string pan = CardData.FindPan(Text(card, "accountNumber"), track2, track1);
            string encrypted = Text(pos, "track2e") ?? Text(pos, "tracke") ?? Text(pos, "track1e");

            XNamespace ns = CardStorNamespace;
            var result = new XElement(ns + "SubmitResult",
                new XElement(ns + "requestId", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    + Interlocked.Increment(ref _sequence).ToString("D8", CultureInfo.InvariantCulture)));
            string reason;
            if (pan == null && encrypted == null)
                reason = Authorizer.ReasonInvalidField;
            else if (pan != null && !CardData.LuhnValid(pan))
                reason = Authorizer.ReasonInvalidAccount;
            else
                reason = Authorizer.ReasonSuccess;

            result.Add(new XElement(ns + "reasonCode", reason));
            result.Add(new XElement(ns + "decision", reason == Authorizer.ReasonSuccess ? Authorizer.Accept : Authorizer.Reject));
            result.Add(new XElement(ns + "responseMessage", reason == Authorizer.ReasonSuccess ? "Token created"
                : reason == Authorizer.ReasonInvalidAccount ? "Invalid account number" : "No card data"));
            if (reason == Authorizer.ReasonSuccess)
            {
                TokenInformation ti = Authorizer.TokenInformationFor(pan, Text(card, "expirationMonth"), Text(card, "expirationYear"),
                    CardData.FindTrackExpiry(track2, track1));
                if (pan == null) ti.token = CardData.Token(null, encrypted);
                result.Add(ToElement(ti));
            }
            return new XElement(ns + "SubmitResponse", result);
        }

        /// <summary>FreewayService.Tokenize(clientId, storeId, terminalId, block) -> TokenizeResponse/TokenizeResult.</summary>
        public static XElement Tokenize(XElement tokenize)
        {
            XNamespace ns = TempoeNamespace;
            string block = Text(tokenize, "block");
            // The card data block is "V=2|key=value|..."; the version is not card data.
            string cardData = string.Join("|", (block ?? "").Split('|').Where(f => f.Length > 0 && f != "V=2"));
            string pan = CardData.FindPanIn(cardData);
            var result = new XElement(ns + "TokenizeResult");
            if (cardData.Length == 0)
            {
                result.Add(new XElement(ns + "Success", "false"), new XElement(ns + "ResponseCode", Authorizer.ReasonInvalidField));
            }
            else
            {
                CardData.TryGetExpiry(null, null, CardData.FindTrackExpiry(FieldValue(cardData, "T2"), FieldValue(cardData, "T1")),
                    out int month, out int year);
                string token = CardData.Token(pan, cardData);
                TokenVault.Remember(token, pan, month, year);
                result.Add(new XElement(ns + "Success", "true"),
                    new XElement(ns + "ResponseCode", Authorizer.ReasonSuccess),
                    new XElement(ns + "PanToken", token),
                    new XElement(ns + "ExpMonth", month),
                    new XElement(ns + "ExpYear", year));
            }
            return new XElement(ns + "TokenizeResponse", result);
        }

        private static XElement ToElement(TokenInformation ti)
        {
            using (var w = new StringWriter(CultureInfo.InvariantCulture))
            {
                TokenInformationSerializer.Serialize(w, ti);
                return XElement.Parse(w.ToString());
            }
        }

        private static string FieldValue(string cardData, string key)
        {
            string field = cardData.Split('|').FirstOrDefault(f => f.StartsWith(key + "=", StringComparison.Ordinal));
            return field?.Substring(key.Length + 1);
        }

        /// <summary>Child by local name: the proxies qualify nested types with their own namespaces.</summary>
        private static XElement Child(XElement parent, string localName)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static string Text(XElement parent, string localName)
        {
            string value = Child(parent, localName)?.Value;
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
