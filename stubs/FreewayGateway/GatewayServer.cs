// Stands in for the Freeway payment gateway host (outside service): an HttpListener on 127.0.0.1
// that answers the SOAP runTransaction call of SoapClient (RequestMessage -> ReplyMessage, decided
// by Authorizer), the CardStor Submit and Tempoe Tokenize SOAP calls of the wsdl proxies
// (TokenServices), the Tardis DecryptToken call of TardisLib (TardisService), and
// GET /Freeway/HealthCheck.ashx and /DCC/BinRanges.txt (the BINs of the DCC rate table). SOAP
// calls are told apart by the element in the SOAP body, so any POST path works.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;

namespace FreewayGateway
{
    public class GatewayServer : IDisposable
    {
        private static readonly XmlSerializer RequestSerializer = new XmlSerializer(typeof(RequestMessage));
        private static readonly XmlSerializer ReplySerializer = new XmlSerializer(typeof(ReplyMessage));

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        public GatewayServer(int port)
        {
            Port = port;
            BaseUrl = "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; }

        public string BaseUrl { get; }

        public Authorizer Authorizer { get; } = new Authorizer();

        /// <summary>
        /// Wait before a runTransaction reply is sent; the request is decided (and an approval kept)
        /// first, as when a reply is lost to a client timeout.
        /// </summary>
        public TimeSpan ReplyDelay { get; set; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Run) { IsBackground = true, Name = "FreewayGateway" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        private void Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/HealthCheck.ashx", StringComparison.OrdinalIgnoreCase))
                {
                    Write(ctx, 200, "text/plain", "OK");
                    return;
                }
                if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/DCC/BinRanges.txt", StringComparison.OrdinalIgnoreCase))
                {
                    Write(ctx, 200, "text/plain", Authorizer.DccRates?.BinRanges() ?? "");
                    return;
                }
                if (ctx.Request.HttpMethod != "POST")
                {
                    Write(ctx, 404, "text/plain", "Not found");
                    return;
                }

                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                XElement payload = SoapClient.ReadBodyPayload(body);

                if (payload.Name == XName.Get("requestMessage", SoapNamespaces.Freeway))
                {
                    RequestMessage rm;
                    using (XmlReader r = payload.CreateReader())
                        rm = (RequestMessage)RequestSerializer.Deserialize(r);
                    ReplyMessage reply = Authorizer.Decide(rm, DateTime.Now);
                    if (ReplyDelay > TimeSpan.Zero) Thread.Sleep(ReplyDelay);
                    Write(ctx, 200, "text/xml; charset=utf-8", SoapClient.WriteEnvelope(ReplySerializer, reply));
                }
                else if (payload.Name == XName.Get("Submit", TokenServices.CardStorNamespace))
                    WriteXml(ctx, TokenServices.Submit(payload));
                else if (payload.Name == XName.Get("Tokenize", TokenServices.TempoeNamespace))
                    WriteXml(ctx, TokenServices.Tokenize(payload));
                else if (payload.Name == XName.Get("DecryptToken", TardisService.Namespace))
                    WriteXml(ctx, TardisService.DecryptToken(payload));
                else
                    WriteFault(ctx, "soap:Client", "Unknown operation " + payload.Name);
            }
            catch (Exception ex)
            {
                try { WriteFault(ctx, "soap:Client", ex.Message); }
                catch (Exception) { }
            }
        }

        private static void WriteXml(HttpListenerContext ctx, XElement payload)
        {
            XNamespace soap = SoapClient.SoapEnvelopeNamespace;
            var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XElement(soap + "Body", payload));
            Write(ctx, 200, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static void WriteFault(HttpListenerContext ctx, string code, string text)
        {
            XNamespace soap = SoapClient.SoapEnvelopeNamespace;
            var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XElement(soap + "Body", new XElement(soap + "Fault",
                    new XElement("faultcode", code), new XElement("faultstring", text))));
            Write(ctx, 500, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static void Write(HttpListenerContext ctx, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
