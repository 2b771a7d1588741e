using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Atlas.Http;
using MsrLib.Logging;
using WelsaLor.TransFlow;

namespace WelsaLor
{
    /// <summary>
    /// The Direct-to-POI endpoint: an XML request POSTed to /poi/&lt;action&gt;, optionally under
    /// /wsid/&lt;workstation&gt; and /lane/&lt;lane&gt;, is handed to the dispatcher of that workstation
    /// and lane, and the response goes back as XML.
    /// </summary>
    public class SynolixWebServer : IHttpEndpoint
    {
        private const string PoiPrefix = "poi";

        private static readonly Dictionary<string, Type> __requestTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "formEntry", typeof(FormEntryRequest) },
            { "devInfo", typeof(DevInfoRequest) },
            { "lineDisplay", typeof(LineDisplayRequest) },
            { "showTerms", typeof(ShowTermsRequest) },
            { "sigCap", typeof(SigCapRequest) },
            { "resetDevice", typeof(ResetDeviceRequest) },
            { "signOn", typeof(SignOnRequest) },
            { "signOff", typeof(SignOffRequest) },
            { "beginTrans", typeof(BeginTransRequest) },
            { "updateDisplay", typeof(UpdateDisplayRequest) },
            { "endTrans", typeof(EndTransRequest) },
            { "beginRead", typeof(BeginReadRequest) },
            { "abortFlow", typeof(AbortFlowRequest) },
            { "beginPayment", typeof(BeginPaymentRequest) },
            { "completeReferral", typeof(CompleteReferralRequest) },
            { "completeSignature", typeof(CompleteSignatureRequest) },
            { "waitEvent", typeof(WaitEventRequest) },
            { "endPayment", typeof(EndPaymentRequest) },
        };

        private readonly SusannaDaemon _daemon;
        private readonly IMsrLogger _logger;

        public SynolixWebServer(SusannaDaemon daemon, IMsrLogger logger)
        {
            _daemon = daemon;
            _logger = logger;
        }

        public void ProcessRequest(SimpleHttpContext httpctx)
        {
            var req = httpctx.Request;
            var rsp = httpctx.Response;

            string wsid, action;
            int? laneId;
            Type requestType;
            if (!TryParsePath(req.Url.AbsolutePath, out wsid, out laneId, out action)
                || !__requestTypes.TryGetValue(action, out requestType))
            {
                rsp.WriteHttpError("404", "Not found", "Not found: " + req.RawUrl);
                return;
            }
            if (!StringComparer.OrdinalIgnoreCase.Equals(req.HttpMethod, "POST"))
            {
                rsp.WriteHttpError("405", "Method not allowed", "Use POST");
                return;
            }

            RequestBase request;
            try
            {
                using (var reader = new StreamReader(new MemoryStream(req.Body), req.GetEncodingForRequestBody()))
                    request = (RequestBase)new XmlSerializer(requestType).Deserialize(reader);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Direct-POI: bad {0} request: {1}", action, ex.Message);
                rsp.WriteHttpError("400", "Bad request", "Invalid " + requestType.Name + " XML");
                return;
            }

            IRequestDispatcher dispatcher = _daemon.GetDispatcher(wsid, laneId);
            if (dispatcher == null)
            {
                rsp.WriteHttpError("404", "Not found", "Unknown workstation or lane");
                return;
            }
            if (laneId != null)
                request.LaneId = _daemon.GetvirtualLaneID(wsid, laneId);
            request.CancellationToken = httpctx.ConnectionClosed;

            MessageBase response = dispatcher.Dispatch(request);

            rsp.ContentType = new ContentType("application/xml; charset=utf-8");
            rsp.ResponseBody = Serialize(response);
            rsp.WriteHeaders("200", "OK", null);
            rsp.End();
        }

        /// <summary>
        /// Accepts "/poi/&lt;action&gt;" with "/wsid/&lt;id&gt;" and "/lane/&lt;n&gt;" before it, each optional.
        /// </summary>
        private static bool TryParsePath(string path, out string wsid, out int? laneId, out string action)
        {
            wsid = null;
            laneId = null;
            action = null;

            string[] parts = path.Trim('/').Split('/');
            int i = 0;
            if (parts.Length >= i + 2 && parts[i] == "wsid")
            {
                wsid = Uri.UnescapeDataString(parts[i + 1]);
                i += 2;
            }
            if (parts.Length >= i + 2 && parts[i] == "lane")
            {
                int lane;
                if (!int.TryParse(parts[i + 1], out lane))
                    return false;
                laneId = lane;
                i += 2;
            }
            if (parts.Length != i + 2 || parts[i] != PoiPrefix)
                return false;
            action = parts[i + 1];
            return true;
        }

        private static byte[] Serialize(MessageBase response)
        {
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
            var ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, settings))
                new XmlSerializer(response.GetType()).Serialize(w, response, ns);
            return ms.ToArray();
        }
    }
}
