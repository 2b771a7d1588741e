/*
 * Data holder for a DCC rate request: store, terminal and client IDs, BIN, a decimal amount, and
 * four point-of-sale card-read strings.
 */
namespace WelsaLor
{
    public class DccRateRequest
    {
        public string storeId;
        public string terminalId;
        public string clientId;
        public string bin;
        public decimal amount;
        public string pos_encMode;
        public string pos_msrType;
        public string pos_track2e;
        public string pos_trackKsn;
    }
}
