/*
 * Converts LanguageCode values to and from two string forms: a two-character code such as "01" and
 * an ISO code such as "en". All four dictionaries are filled together on the first lookup. The
 * forward maps serve code-to-string lookups, and the reverse maps serve the TryGetValue lookups in
 * getLanguageCodeFromIsoString, while the obsolete string-to-code methods scan the forward maps by
 * value instead. Misses return "<unknown>" or LanguageCode.Unknown.
 */
using System;
using System.Collections.Generic;

namespace melmelor
{
    public static class RUALanguageCodes
    {
        private static Dictionary<LanguageCode, string> langCodeToNameMapping = new Dictionary<LanguageCode, string>();
        private static Dictionary<string, LanguageCode> nameToLangCodeMapping = new Dictionary<string, LanguageCode>();
        private static Dictionary<LanguageCode, string> langCodeCharToNameMapping = new Dictionary<LanguageCode, string>();
        private static Dictionary<string, LanguageCode> nameToLangCodeCharMapping = new Dictionary<string, LanguageCode>();

        private static void initialize()
        {
            roam_addlanguagecode(LanguageCode.English, "01", "en");
            roam_addlanguagecode(LanguageCode.French, "02", "fr");
            roam_addlanguagecode(LanguageCode.CHINESE, "00", "zh");
            roam_addlanguagecode(LanguageCode.SPANISH, "03", "es");
            roam_addlanguagecode(LanguageCode.PORTUGUESE, "04", "pt");
            roam_addlanguagecode(LanguageCode.GERMAN, "05", "de");
            roam_addlanguagecode(LanguageCode.DUTCH, "06", "nl");
            roam_addlanguagecode(LanguageCode.ITALIAN, "07", "it");
            roam_addlanguagecode(LanguageCode.RUSSIAN, "08", "ru");
            roam_addlanguagecode(LanguageCode.POLISH, "09", "pl");
            roam_addlanguagecode(LanguageCode.SWEDISH, "0A", "sv");
            roam_addlanguagecode(LanguageCode.Unknown, "Unknown", "Unknown");
        }

        /// <summary>
        /// All four Adds share one try, so a duplicate key skips the remaining Adds for that entry
        /// and the maps can differ. The listed entries all have distinct keys, including Unknown,
        /// whose two strings are both "Unknown".
        /// </summary>
        private static void roam_addlanguagecode(LanguageCode lc, string s, string iso)
        {
            try
            {
                langCodeToNameMapping.Add(lc, s);
                nameToLangCodeMapping.Add(s, lc);
                langCodeCharToNameMapping.Add(lc, iso);
                nameToLangCodeCharMapping.Add(iso, lc);
            }
            catch (System.ArgumentException)
            {
            }
        }

        /// <summary>
        /// Returns the two-character code, so French gives "02". The attribute's error flag is
        /// false, so callers get a warning but still compile.
        /// </summary>
        [Obsolete("Use getIsoStringFromLanguageCode instead. Migrating to iso codes.", false)]
        public static string getStringFromLanguageCode(LanguageCode p)
        {
            if (langCodeToNameMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<LanguageCode, string> kvPair in langCodeToNameMapping)
            {
                if (kvPair.Key == p)
                {
                    return kvPair.Value;
                }
            }

            return "<unknown>";
        }

        /// <summary>
        /// Example: SWEDISH gives "sv", Unknown gives "Unknown", and a value with no entry gives
        /// "&lt;unknown&gt;".
        /// </summary>
        public static string getIsoStringFromLanguageCode(LanguageCode p)
        {
            if (langCodeCharToNameMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<LanguageCode, string> kvPair in langCodeCharToNameMapping)
            {
                if (kvPair.Key == p)
                {
                    return kvPair.Value;
                }
            }

            return "<unknown>";
        }

        /// <summary>
        /// Scans the forward map by value, so "0A" gives SWEDISH. The match is case-sensitive, and
        /// null or unmatched input gives Unknown.
        /// </summary>
        [Obsolete("Use getLanguageCodeFromIsoString instead.", false)]
        public static LanguageCode getLanguageCodeCodeFromString(string s)
        {
            if (nameToLangCodeMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<LanguageCode, string> kvPair in langCodeToNameMapping)
            {
                if (kvPair.Value == s)
                {
                    return kvPair.Key;
                }
            }

            return LanguageCode.Unknown;
        }

        [Obsolete("Use getLanguageCodeFromIsoString instead.", false)]
        public static LanguageCode getLanguageCodeFromIso(string s)
        {
            if (nameToLangCodeCharMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<LanguageCode, string> kvPair in langCodeCharToNameMapping)
            {
                if (kvPair.Value == s)
                {
                    return kvPair.Key;
                }
            }

            return LanguageCode.Unknown;
        }

        /// <summary>
        /// Tries the ISO map first and then the two-character map, so both "fr" and "02" give
        /// French. Unlike the scanning methods, a null s makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static LanguageCode getLanguageCodeFromIsoString(string s)
        {
            if (nameToLangCodeCharMapping.Count == 0)
            {
                initialize();
            }

            LanguageCode parsedLanguageCode;

            if (nameToLangCodeCharMapping.TryGetValue(s, out parsedLanguageCode))
            {
                return parsedLanguageCode;
            } else if (nameToLangCodeMapping.TryGetValue(s, out parsedLanguageCode)) {
                return parsedLanguageCode;
            }

            return LanguageCode.Unknown;
        }
    }
}
