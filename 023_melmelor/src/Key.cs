/*
 * Converts between JSON holding dukpt_keys and threeDes_keys arrays and this object:
 * getKeyMapInfoFrmJson parses, the getters read the lists, toJson writes them back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace melmelor
{
    public class Key
    {
        /// <summary>
        /// Starts empty, so JSON lacking this property leaves an empty list, while an explicit null
        /// replaces it with null.
        /// </summary>
        [JsonProperty]
        private List<DukptKeys> dukpt_keys = new List<DukptKeys>();

        [JsonProperty]
        private List<ThreeDesKeys> threeDes_keys = new List<ThreeDesKeys>();

        [JsonConstructor]
        public Key()
        {
        }

        //This function points to deserialization of JSON string.
        public static Key getKeyMapInfoFrmJson(String jsonValue)
        {
            return JsonConvert.DeserializeObject<Key>(jsonValue);
        }

        /// <summary>
        /// Returns the stored list itself, so caller changes appear in later toJson output.
        /// </summary>
        public List<DukptKeys> getDukptKeys()
        {

            return this.dukpt_keys;
        }

        public List<ThreeDesKeys> getThreeDesKeys()
        {

            return this.threeDes_keys;
        }

        //This function points to serialization of object into JSON string.
        public String toJson()
        {
            return JsonConvert.SerializeObject(this);
        }

    }
}
