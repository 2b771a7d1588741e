// Stands in for TardisResponse and TardisResponseData of TardisLib (outside code): the Tardis
// service's answer. reasonCode "100" is success; responseData then holds the card.
namespace TardisLib
{
    public class TardisResponse
    {
        public string reasonCode { get; set; }
        public string responseMessage { get; set; }
        public TardisResponseData responseData { get; set; }
    }

    public class TardisResponseData
    {
        public string accountNumber { get; set; }
        public int expMonth { get; set; }
        public int expYear { get; set; }
    }
}
