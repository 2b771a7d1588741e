/*
 * Holds one DUKPT key entry read from JSON: its name, encrypted value and KSN, which
 * Newtonsoft.Json fills through the private fields and which only the getters expose.
 */
using System;
using Newtonsoft.Json;

namespace melmelor
{
    /// <summary>
    /// Derives from Key, so each entry also carries Key's two lists.
    /// </summary>
    public class DukptKeys : Key
    {
        [JsonProperty]
        private String key_name;

        [JsonProperty]
        private String encrypted_value;
        [JsonProperty]
        private String ksn;

        //parameter less Constructor
        [JsonConstructor]
        public DukptKeys()
        {

        }

        public String getKeyName()
        {
            return this.key_name;
        }

        public String getKSN()
        {
            return this.ksn;
        }

        public String getEncryptedValue()
        {
            return this.encrypted_value;
        }
    }
}
