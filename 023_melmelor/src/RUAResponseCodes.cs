/*
 * Maps the three ResponseCode values to their names and back, filling both dictionaries on first
 * use; either direction falls back to Error when nothing matches.
 */
using System.Collections.Generic;

namespace melmelor
{
    public static class RUAResponseCodes
    {
        private static Dictionary<ResponseCode, string> respCodeToNameMapping = new Dictionary<ResponseCode, string>();
        private static Dictionary<string, ResponseCode> nameToRespCodeMapping = new Dictionary<string, ResponseCode>();

        private static void initialize()
        {
            roam_addresponsecode(ResponseCode.Success, "Success");
            roam_addresponsecode(ResponseCode.Suspended, "Suspended");
            roam_addresponsecode(ResponseCode.Error, "Error");
        }

        /// <summary>
        /// A duplicate key throws from Add and is caught, so that entry is left out of the second
        /// map, or out of both maps if the first Add failed.
        /// </summary>
        private static void roam_addresponsecode(ResponseCode rc, string s)
        {
            try
            {
                respCodeToNameMapping.Add(rc, s);
                nameToRespCodeMapping.Add(s, rc);
            }
            catch (System.ArgumentException)
            {
            }
        }

        public static string getStringFromResponseCode(ResponseCode p)
        {
            if (respCodeToNameMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<ResponseCode, string> kvPair in respCodeToNameMapping)
            {
                if (kvPair.Key == p)
                {
                    return kvPair.Value;
                }
            }

            return "Error";
        }

        /// <summary>
        /// Scans the forward map by value with an ordinal, case-sensitive comparison. "Suspended"
        /// gives Suspended, while "suspended" or null gives Error, the same result as an exact
        /// "Error".
        /// </summary>
        public static ResponseCode getResponseCodeFromString(string s)
        {
            if (nameToRespCodeMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<ResponseCode, string> kvPair in respCodeToNameMapping)
            {
                if (kvPair.Value == s)
                {
                    return kvPair.Key;
                }
            }

            return ResponseCode.Error;
        }
    }
}
