/*
 * Holds one shared field map for the CCCaptureService SOAP type. The static constructor registers
 * seven fields, each under the same name twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class CCCaptureServiceCodec
    {
        public static readonly StandardStructCodec<SWR.CCCaptureService> Instance;
        static CCCaptureServiceCodec()
        {
            var c = new StandardStructCodec<SWR.CCCaptureService>();
            Instance = c;
            // scalars
            c.AddField("purchasingLevel", "purchasingLevel");
            c.AddField("isSplitTransaction", "isSplitTransaction");
            c.AddField("businessDate", "businessDate");
            // These last four names match the last four registered in CCAuthServiceCodec and
            // CCCreditServiceCodec.
            c.AddField("partialPaymentId", "partialPaymentId");
            c.AddField("lastPaymentFlag", "lastPaymentFlag");
            c.AddField("industryDatatype", "industryDatatype");
            c.AddField("run", "run");
        }
    }
}
