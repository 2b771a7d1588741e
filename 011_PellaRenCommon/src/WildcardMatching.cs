/*
 * Matches text against ? and * wildcards without regard to case, and turns brace expressions into
 * * wildcards.
 */
using System.Text.RegularExpressions;

namespace PellaRen.Common
{
    public static class WildCardMatching
    {

        public static bool IsMatch(string target, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }

            if (target == null)
            {
                target = string.Empty;
            }

            //Clean up for Regular Expression match
            pattern = Regex.Escape(pattern).Replace(@"\?", "(.)");
            // Escaping keeps every other character literal, so log?.txt becomes ^log(.)\.txt$,
            // which matches LOG1.TXT but not log12.txt.
            pattern = pattern.Replace(@"\*", "(.*)");

            return Regex.IsMatch(target, "^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        public static string ReplacePalExpressionsWithWildcard(string target)
        {
            Regex rgx = new Regex(@"\{([^\}]+)\}");
            // Each brace span becomes one star; for example, scan_{date}.csv gives scan_*.csv.
            return rgx.Replace(target, "*");
        }
    }
}
