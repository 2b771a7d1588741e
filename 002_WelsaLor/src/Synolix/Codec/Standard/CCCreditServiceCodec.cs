/*
 * Holds one shared field map for the CCCreditService SOAP type. The static constructor registers
 * eleven fields, each under the same name twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class CCCreditServiceCodec
    {
        public static readonly StandardStructCodec<SWR.CCCreditService> Instance;
        static CCCreditServiceCodec()
        {
            var c = new StandardStructCodec<SWR.CCCreditService>();
            // Other threads cannot read Instance until the static constructor has finished, so
            // assigning it before the fields are added exposes no partial map.
            Instance = c;
            c.AddField("transType", "transType");
            c.AddField("offlineCode", "offlineCode");
            c.AddField("returnBalance", "returnBalance");
            c.AddField("businessDate", "businessDate");
            c.AddField("billPayment", "billPayment");
            c.AddField("recurring", "recurring");
            c.AddField("commerceIndicator", "commerceIndicator");
            c.AddField("partialPaymentId", "partialPaymentId");
            c.AddField("lastPaymentFlag", "lastPaymentFlag");
            c.AddField("industryDatatype", "industryDatatype");
            c.AddField("run", "run");
        }
    }
}
