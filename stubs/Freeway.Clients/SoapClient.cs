// Stands in for SoapClient of the Freeway gateway client (outside code): posts a RequestMessage as
// a SOAP 1.1 envelope to FreewayConfiguration.ServerUrl and reads the ReplyMessage back.
// Transport failures and timeouts surface as WebException, a SOAP fault as SoapException.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;

namespace Freeway.Clients
{
    public class SoapClient
    {
        public const string SoapEnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string RunTransactionAction = SoapNamespaces.Freeway + "runTransaction";

        private static readonly XmlSerializer RequestSerializer = new XmlSerializer(typeof(RequestMessage));
        private static readonly XmlSerializer ReplySerializer = new XmlSerializer(typeof(ReplyMessage));

        public ReplyMessage RunTransaction(FreewayConfiguration cfg, RequestMessage request)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrEmpty(cfg.ServerUrl)) throw new InvalidOperationException("FreewayConfiguration.ServerUrl is not set");

            ApplyCredentials(cfg, request);

            byte[] body = Encoding.UTF8.GetBytes(WriteEnvelope(RequestSerializer, request));
            var http = (HttpWebRequest)WebRequest.Create(cfg.ServerUrl);
            http.Method = "POST";
            http.ContentType = "text/xml; charset=utf-8";
            http.Headers["SOAPAction"] = "\"" + RunTransactionAction + "\"";
            http.Timeout = http.ReadWriteTimeout = Math.Max(1, cfg.Timeout) * 1000;
            http.KeepAlive = false;
            http.ContentLength = body.Length;
            using (Stream s = http.GetRequestStream())
                s.Write(body, 0, body.Length);

            string replyXml;
            try
            {
                using (var rsp = (HttpWebResponse)http.GetResponse())
                    replyXml = ReadAll(rsp);
            }
            catch (WebException wex) when (wex.Response is HttpWebResponse faulted)
            {
                // A server error may carry a SOAP fault; anything else stays a WebException.
                string text = ReadAll(faulted);
                SoapException fault = TryReadFault(text);
                if (fault != null) throw fault;
                throw;
            }

            XElement payload = ReadBodyPayload(replyXml);
            if (payload.Name == XName.Get("Fault", SoapEnvelopeNamespace))
                throw TryReadFault(replyXml);
            using (XmlReader r = payload.CreateReader())
                return (ReplyMessage)ReplySerializer.Deserialize(r);
        }

        private static void ApplyCredentials(FreewayConfiguration cfg, RequestMessage request)
        {
            if (cfg.MixCredentials == CredentialMixMode.UseConsistentCredentials)
            {
                request.clientId = cfg.ClientId;
                request.storeId = cfg.StoreId;
                request.terminalId = cfg.TerminalId;
            }
            else
            {
                if (string.IsNullOrEmpty(request.clientId)) request.clientId = cfg.ClientId;
                if (string.IsNullOrEmpty(request.storeId)) request.storeId = cfg.StoreId;
                if (string.IsNullOrEmpty(request.terminalId)) request.terminalId = cfg.TerminalId;
            }
        }

        /// <summary>Writes one object as the only element of a SOAP 1.1 body.</summary>
        public static string WriteEnvelope(XmlSerializer serializer, object payload)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("soap", "Envelope", SoapEnvelopeNamespace);
                w.WriteStartElement("soap", "Body", SoapEnvelopeNamespace);
                serializer.Serialize(w, payload);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>The first element inside soap:Body.</summary>
        public static XElement ReadBodyPayload(string envelopeXml)
        {
            XDocument doc = XDocument.Parse(envelopeXml);
            XElement body = doc.Root?.Element(XName.Get("Body", SoapEnvelopeNamespace));
            XElement payload = body?.Elements().FirstOrDefault();
            if (payload == null) throw new InvalidOperationException("The SOAP reply has no body element");
            return payload;
        }

        private static SoapException TryReadFault(string text)
        {
            try
            {
                XElement payload = ReadBodyPayload(text);
                if (payload.Name != XName.Get("Fault", SoapEnvelopeNamespace)) return null;
                string code = (string)payload.Element("faultcode") ?? "soap:Server";
                string local = code.Contains(":") ? code.Substring(code.IndexOf(':') + 1) : code;
                return new SoapException((string)payload.Element("faultstring") ?? "SOAP fault",
                    new XmlQualifiedName(local, SoapEnvelopeNamespace));
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static string ReadAll(HttpWebResponse rsp)
        {
            using (var reader = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
