using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MsrLib;
using MsrLib.Enums;
using RbaLib.Upp.Emv;

namespace RbaLib.Upp.EmvUtilities
{
    internal class EmvAidConfigurationUtilities
    {
        /// <summary>
        /// Search EmvAidConfigurations collection for AID that matches the AID from card data
        /// </summary>
        /// <param name="ConfigurationManager"></param>
        /// <param name="aidTag"></param>
        /// <param name="aidConfig">null if no match</param>
        /// <returns>true if found a match</returns>
        internal static bool MatchFullOrPartialAid(UppConfigurationManager ConfigurationManager, ChipDataElement aidTag,
                                                   out EmvAidConfiguration aidConfig)
        {
            // An exact AID match is tried first. Failing that, the longest configured key that
            // prefixes the card AID is used. For card AID A0000000041010 with keys A000000004 and
            // A0000000041, the 11-character key wins.
            if (ConfigurationManager.EmvAidConfigurations.TryGetValue(aidTag.StringValue, out aidConfig) == false)
            {
                //Let's try to do a partial match for all EA AIDs
                int lengthOfAidMatched = 0;
                foreach (var configAID in ConfigurationManager.EmvAidConfigurations)
                {
                    if (aidTag.StringValue.StartsWith(configAID.Key))
                    {
                        // The strict greater-than check means that among equal-length prefixes,
                        // the first one enumerated is kept.
                        if (configAID.Key.Length > lengthOfAidMatched)
                        {
                            lengthOfAidMatched = configAID.Key.Length;
                            aidConfig = configAID.Value;
                        }
                    }
                }
            }

            if (aidConfig == null)
            {
                return false;
            }
            
            return true;
        }


        /// <summary>
        /// Only '*' is a wildcard and matches any run of characters, including none. Every other
        /// character matches literally. Matching is anchored at both ends and ignores case, so
        /// "a0000000*" matches "A0000000031010".
        /// </summary>
        public static Regex[] GenerateRegexFromWildcards(string[] aidPatternsToMatch)
        {
            List<Regex> regexes = new List<Regex>();

            // process the tag input patterns
            // support wildcards so we need to convert to regex
            foreach (var aidPattern in aidPatternsToMatch)
            {
                var regexString = "^" + Regex.Escape(aidPattern).Replace("\\*", ".*") + "$";
                var r = new Regex(regexString, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                regexes.Add(r);
            }

            return regexes.ToArray();
        }
        /// <summary>
        /// True if any pattern matches; false for an empty array.
        /// </summary>
        public static bool MatchAidWithRegexes(string inputAid, Regex[] aidRegexes)
        {
            foreach (var r in aidRegexes)
            {
                if (r.IsMatch(inputAid))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
