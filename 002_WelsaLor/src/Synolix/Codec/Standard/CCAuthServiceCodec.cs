/*
 * Holds a single shared field map for the CCAuthService SOAP type. The static constructor fills it
 * once with twenty-two fields, each registered under the same name twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class CCAuthServiceCodec
    {
        public static readonly StandardStructCodec<SWR.CCAuthService> Instance;
        static CCAuthServiceCodec()
        {
            var c = new StandardStructCodec<SWR.CCAuthService>();
            // Instance is published before the AddField calls, but other threads are blocked until
            // the static constructor completes, so none of them sees a partly filled map.
            Instance = c;
            // scalars
            c.AddField("transType", "transType");
            c.AddField("allowPartial", "allowPartial");
            c.AddField("returnBalance", "returnBalance");
            c.AddField("authType", "authType");
            c.AddField("verbalAuthCode", "verbalAuthCode");
            c.AddField("ecom3ds", "ecom3ds");
            c.AddField("cavv", "cavv");
            c.AddField("xid", "xid");
            c.AddField("origAuthAmount", "origAuthAmount");
            c.AddField("enableAVS", "enableAVS");
            c.AddField("offline", "offline");
            c.AddField("offlineCode", "offlineCode");
            c.AddField("estimated", "estimated");
            c.AddField("installmentNumber", "installmentNumber");
            c.AddField("installmentCount", "installmentCount");
            c.AddField("billPayment", "billPayment");
            c.AddField("recurring", "recurring");
            c.AddField("commerceIndicator", "commerceIndicator");
            c.AddField("partialPaymentId", "partialPaymentId");
            c.AddField("lastPaymentFlag", "lastPaymentFlag");
            // The lowercase "t" in industryDatatype is used as written, and the same spelling
            // appears in the capture and credit service codecs.
            c.AddField("industryDatatype", "industryDatatype");
            c.AddField("run", "run");
        }
    }
}
