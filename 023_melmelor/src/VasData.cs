/*
 * Holds a merchant ID, a mobile token and a data string that are read from and written to JSON
 * with Newtonsoft.Json. Because of [JsonProperty], the three private fields are serialized under
 * their own names. The constructor and setters are private, so outside code can get an instance
 * only from getVasDataFrmJson.
 */
using Newtonsoft.Json;

namespace melmelor
{
    public class VasData
    {
        private const long serialVersionUID = 1L;

        [JsonProperty]
        private string vas_merchant_id;

        [JsonProperty]
        private string vas_mobile_token;

        [JsonProperty]
        private string vas_data;

        [JsonConstructor]
        private VasData(string merchantId, string mobileToken, string vasData)
        {
            setMerchantId(merchantId);
            setMobileToken(mobileToken);
            setVasData(vasData);
        }

        public static VasData getVasDataFrmJson(string jsonValue)
        {
            // The JSON text null yields a null VasData, so callers should check the result.
            VasData mVasData = JsonConvert.DeserializeObject<VasData>(jsonValue);
            return mVasData;
        }

        public static string getJsonFromVasData(VasData data)
        {
            // Gives the same text as data.toJson(); a null argument gives the string "null".
            string vasDataString = JsonConvert.SerializeObject(data);
            return vasDataString;
        }

        public string toJson()
        {
            string vasDataString = JsonConvert.SerializeObject(this);
            return vasDataString;
        }

        public string getMerchantId()
        {
            return this.vas_merchant_id;
        }

        public string getVasData()
        {
            return this.vas_data;
        }

        public string getMobileToken()
        {
            return this.vas_mobile_token;
        }

        private void setMerchantId(string merchantId)
        {
            this.vas_merchant_id = merchantId;
        }

        private void setVasData(string vasData)
        {
            this.vas_data = vasData;
        }

        private void setMobileToken(string mobileToken)
        {
            this.vas_mobile_token = mobileToken;
        }

    }
}
