using System.Linq;
using System.Text.RegularExpressions;

namespace PellaRen.RemoteUpdateCore
{
    /// <summary>
    /// Regular expressions for the file patterns of log collection (matched against file names,
    /// ignoring case).
    /// </summary>
    public static class RegexUtil
    {
        /// <summary>
        /// Matches a log file of this base name and its rolled copies, e.g. "Rus" matches
        /// Rus.log, Rus_20240131.log, Rus_20240131_001.xml and Rus.log.1.
        /// </summary>
        public static string RegexForLogFilename(string logFileName)
        {
            var baseName = Regex.Escape(System.IO.Path.GetFileNameWithoutExtension(logFileName ?? string.Empty));
            return "^" + baseName + @"([_.\-].*)?\.[^.\\/]+(\.[0-9]+)?$";
        }

        /// <summary>
        /// File-system wildcards (* and ?) as anchored regular expressions.
        /// </summary>
        public static string[] WildcardToRegex(string[] wildcards)
        {
            return wildcards
                .Where(w => !string.IsNullOrEmpty(w))
                .Select(w => "^" + Regex.Escape(w).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")
                .ToArray();
        }
    }
}
