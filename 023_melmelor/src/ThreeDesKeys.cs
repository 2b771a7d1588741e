/*
 * Holds one triple-DES key entry read from JSON, its name and KCV, which Newtonsoft.Json sets
 * through the private fields and only the getters expose.
 */
using System;
using Newtonsoft.Json;

namespace melmelor
{
    public class ThreeDesKeys : Key
    {
        [JsonProperty]
        private String key_name;

        [JsonProperty]
        private String kcv;

        //parameter less Constructor
        [JsonConstructor]
        public ThreeDesKeys()
        {
        }

        public String getKeyName()
        {
            return this.key_name;
        }

        public String getKCV()
        {
            return this.kcv;
        }

    }
}
