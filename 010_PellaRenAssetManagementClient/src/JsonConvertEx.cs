/*
 * Wraps Json.NET deserialization so that failures give a false result instead of an exception.
 */
using Newtonsoft.Json;

namespace PellaRen.AssetManagement.Client
{
    static class JsonConvertEx
    {
        public static bool TryDeserializeObject<T>(string json, out T deserializedObject, bool isNullAcceptable = false)
        {
            T deserialized = default(T);
            bool succeeded = false;

            try
            {
                deserialized = JsonConvert.DeserializeObject<T>(json);
                // JSON such as null yields a null object, which fails unless isNullAcceptable is
                // set; after an exception, the out value stays default.
                succeeded = (deserialized != null || isNullAcceptable);
            }
            catch
            {
            }

            deserializedObject = deserialized;
            return succeeded;
        }
    }
}
