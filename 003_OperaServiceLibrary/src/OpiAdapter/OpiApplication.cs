/*
 * Handles one OPI HTTP request by passing the body and request context to OpiMessage.DoIt, then
 * sending back the string it returns as UTF-8 plain text with status 200. Both log settings name
 * entries OPIRequest.
 */
using Atlas.Http;
using WelsaLor.Utilities;
using System.Net.Mime;
using System.Text;
using OperaServiceLibrary.Http;

namespace OperaServiceLibrary.OpiAdapter
{
    public class OpiApplication : FigaroHttpEndpointBase
    {
        public override string LogEntryElement => "OPIRequest";
        public override string LogEntryType => "OPIRequest";

        protected override void ProcessRequest(SimpleHttpContext httpctx, HttpRequestContext ctx)
        {
            var request = httpctx.Request;
            var response = httpctx.Response;

            var opiMessage = new OpiMessage(ctx);
            // The body is decoded as ASCII, so any byte above 127 reaches DoIt as '?'.
            string responseValue = opiMessage.DoIt(Encoding.ASCII.GetString(request.Body));

            response.ResponseBody = Encoding.UTF8.GetBytes(responseValue);

            response.ContentType = new ContentType("text/plain; charset=UTF-8");
            // ContentLength comes from the encoded byte array, not the string, because UTF-8 can
            // use several bytes per character; headers must be written before End.
            response.ContentLength = response.ResponseBody.Length;
            response.WriteHeaders("200", "OK", null);
            response.End();
        }
    }
}
