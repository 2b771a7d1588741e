/*
 * Holds an error code, a message and inner exception details read from a JSON file; Load parses
 * the whole file with Json.NET and matches JSON members to the property names.
 */
using System.IO;
using Newtonsoft.Json;

namespace CustomActionExceptions
{
    class CustomErrorFile
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string InnerErrorMessage { get; set; }
        public string InnerStackTrace { get; set; }

        public static CustomErrorFile Load(string path)
        {
            return JsonConvert.DeserializeObject<CustomErrorFile>(File.ReadAllText(path));
        }
    }
}
