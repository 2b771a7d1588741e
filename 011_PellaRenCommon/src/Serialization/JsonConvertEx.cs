using Newtonsoft.Json;

namespace PellaRen.Common.Serialization
{
    public static class JsonConvertEx
    {
        /// <summary>
        /// To work around default NullValueHandling.Ignore, we'll default to strict enums. In the future,
        /// we may change to take an option to return null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <param name="deserializedObject"></param>
        /// <param name="isNullAcceptable"></param>
        /// <returns></returns>
        public static bool TryDeserializeObject<T>(string json, out T deserializedObject, bool isNullAcceptable = false)
        {
            // Stays default when deserialization throws.
            deserializedObject = default(T);

            try
            {
                deserializedObject = JsonConvert.DeserializeObject<T>(json);

                // Empty input or JSON "null" fails unless isNullAcceptable. For non-nullable value
                // types this null check always passes.
                return (deserializedObject != null) || isNullAcceptable;
            }
            catch
            {
                // Any exception, including malformed JSON or a type mismatch, is reported as
                // false.
                return false;
            }
        }
    }
}
