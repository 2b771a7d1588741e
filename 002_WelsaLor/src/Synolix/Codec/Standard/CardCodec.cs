/*
 * Holds one shared field map for the Card SOAP type. The static constructor registers twenty-one
 * scalar fields, each passing the same name twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class CardCodec
    {
        public static readonly StandardStructCodec<SWR.Card> Instance;
        static CardCodec()
        {
            var c = new StandardStructCodec<SWR.Card>();
            // Instance is assigned first, yet other threads wait for the static constructor to
            // finish, so they only ever read the map with all fields added.
            Instance = c;

            // scalars
            c.AddField("accountNumber", "accountNumber");
            c.AddField("accountType", "accountType");
            c.AddField("cardType", "cardType");
            c.AddField("tokenSubtype", "tokenSubtype");
            c.AddField("subtype", "subtype");
            c.AddField("issuer", "issuer");
            c.AddField("cvIndicator", "cvIndicator");
            c.AddField("cvNumber", "cvNumber");
            // Expiration and start dates are registered as separate month and year fields rather
            // than as one combined value.
            c.AddField("expirationMonth", "expirationMonth");
            c.AddField("expirationYear", "expirationYear");
            c.AddField("issueNumber", "issueNumber");
            c.AddField("nameOnCard", "nameOnCard");
            c.AddField("startMonth", "startMonth");
            c.AddField("startYear", "startYear");
            c.AddField("serviceRestrictionCode", "serviceRestrictionCode");
            c.AddField("pinKsn", "pinKsn");
            c.AddField("pinBlock", "pinBlock");
            c.AddField("voucherNumber", "voucherNumber");
            c.AddField("plData1", "plData1");
            c.AddField("plData2", "plData2");
            c.AddField("pass", "pass");
        }
    }
}
