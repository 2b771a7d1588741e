/*
 * Serves the MI HTTP endpoint. ProcessRequest matches the request's raw URL exactly against
 * Mapping and runs the matching handler, which returns response text or null. The authorization
 * path turns the XML body into a POSRequest, runs it through InputBase and renders the POSResponse
 * back as text. The settlement path forwards the body unchanged to a configured address and
 * returns its reply. Both paths pass their text through MiUtility.ConvertEmptyXmlTags;
 * ProcessRequest answers empty text with 400, unknown URLs with 404 and anything else with a 200
 * plain-text body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mime;
using System.Text;
using Atlas.Http;
using PellaRen.AssetManagement.Client;
using MsrLib.Logging;
using OperaServiceLibrary.Http;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.MiAdapter
{
    public class MiApplication : FigaroHttpEndpointBase
    {
        internal static readonly string Authorization = "/MI/";
        internal static readonly string Settlement = "/MI/Settlement/";

        /// <summary>
        /// Keys are compared as exact strings, so a URL must match in case and trailing slash;
        /// "/MI" without the slash gets 404.
        /// </summary>
        internal static readonly Dictionary<string, Func<SimpleHttpRequest, HttpRequestContext, string>> Mapping =
            new Dictionary<string, Func<SimpleHttpRequest, HttpRequestContext, string>>
            {
                {Authorization, (simpleRequest, requestContext) => AuthorizationRequest(simpleRequest, requestContext)},
                {Settlement, (simpleRequest, requestContext) => SettlementRequest(simpleRequest, requestContext)},
            };

        public override string LogEntryElement => "MiRequest";
        public override string LogEntryType => "MiRequest";

        protected override void ProcessRequest(SimpleHttpContext simpleContext, HttpRequestContext requestContext)
        {
            SimpleHttpRequest simpleRequest = simpleContext.Request;
            SimpleHttpResponse simpleResponse = simpleContext.Response;

            HttpStatusCode statusCode;

            var rawUrl = simpleRequest.RawUrl;
            if (Mapping.ContainsKey(rawUrl))
            {
                var text = Mapping[rawUrl](simpleRequest, requestContext);

                // A null or whitespace result, such as when the settlement address is not
                // configured, becomes 400 with no body.
                if (string.IsNullOrWhiteSpace(text))
                {
                    statusCode = HttpStatusCode.BadRequest;
                }
                else
                {
                    statusCode = HttpStatusCode.OK;
                    simpleResponse.ResponseBody = Encoding.UTF8.GetBytes(text);
                    simpleResponse.ContentType = new ContentType("text/plain; charset=UTF-8");
                    simpleResponse.ContentLength = simpleResponse.ResponseBody.Length;
                }
            }
            else
            {
                statusCode = HttpStatusCode.NotFound;
            }

            // The status line uses the numeric code and the enum name, for example 200 and "OK".
            // It is written on every path, and then End closes the response.
            simpleResponse.WriteHeaders(string.Format("{0}", (int) statusCode), string.Format("{0}", statusCode), null);

            simpleResponse.End();
        }

        internal static string AuthorizationRequest(SimpleHttpRequest simpleRequest,
            HttpRequestContext requestContext)
        {
            POSRequest posRequest = MiRequest.ToPosRequest(simpleRequest.Body, requestContext.entry);

            InputBase inputBase = new InputBase(requestContext);
            POSResponse posResponse = inputBase.RunRequest(posRequest);

            // MiResponse receives the original request body as well as the POSResponse.
            string responseText = MiResponse.FromPosResponse(simpleRequest.Body, posResponse, requestContext.entry);

            return MiUtility.ConvertEmptyXmlTags(responseText);
        }

        internal static string SettlementRequest(SimpleHttpRequest simpleRequest,
            HttpRequestContext requestContext)
        {
            string settlementData = Encoding.UTF8.GetString(simpleRequest.Body);

            var assetManagementClient =
                new MiSettlementAssetManagementClient(requestContext.Logger, RemoteApplication.FigaroAgent);

            //Pull the settlement address from config
            string SettlementAddress = ConfigurationManagerEx.GetStringSetting("settlementAddress", "");
            // A missing or blank setting makes this method return null, which ProcessRequest
            // answers with 400.
            if (string.IsNullOrWhiteSpace(SettlementAddress))
            {
                requestContext.Logger.LogMessage(null, "Error", "Settlement Address not valid");
                return null;
            }

            var settlementResponseString = assetManagementClient.SendXmlMessage(new Uri(SettlementAddress), settlementData, null,
                null);

            // The reply is deserialized only so it can be logged; the raw string, not this object,
            // is what gets returned.
            FspmsSettlementResponse data = MiXmlSerializer.Deserialize<FspmsSettlementResponse>(settlementResponseString);

            Utilities.LogResponse(requestContext.entry, data);

            return MiUtility.ConvertEmptyXmlTags(settlementResponseString);
        }
    }
}
