using Newtonsoft.Json;

namespace PellaRen.AssetManagement.Client
{
    static class JsonConvertEx
    {
        /// <summary>
        /// Never throws. Returns false on a parse failure, or on a null result unless
        /// isNullAcceptable is set.
        /// </summary>
        public static bool TryDeserializeObject<T>(string json, out T deserializedObject, bool isNullAcceptable = false)
        {
            T temp = default(T);
            bool value = false;

            try
            {
                temp = JsonConvert.DeserializeObject<T>(json);
                value = (temp != null || isNullAcceptable);
            }
            catch
            {
            }

            deserializedObject = temp;
            return value;
        }
    }
}
