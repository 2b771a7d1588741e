using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PellaRen.Common
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Return a JSON string of all files in the specified directories
        /// </summary>
        /// <param name="directories"></param>
        /// <param name="searchOption"></param>
        /// <returns></returns>
        public static string ListAllFiles(string[] directories, SearchOption searchOption = SearchOption.AllDirectories)
        {
            // ExpandoObject members serialize with exactly the names assigned below.
            var output = new List<System.Dynamic.ExpandoObject>();

            foreach (var directory in directories)
            {
                // A missing directory throws DirectoryNotFoundException. Only names are kept, so
                // files with the same name in different directories cannot be told apart.
                foreach (var scanDataFile in Directory.GetFiles(directory, "*", searchOption))
                {
                    var fInfo = new FileInfo(scanDataFile);

                    dynamic file = new System.Dynamic.ExpandoObject();
                    file.name = fInfo.Name;
                    file.sizeInBytes = fInfo.Length;
                    file.creationTimeUtc = fInfo.CreationTimeUtc;
                    file.lastWriteTimeUtc = fInfo.LastWriteTimeUtc;
                    file.lastAccessTimeUtc = fInfo.LastAccessTimeUtc;
                    output.Add(file);
                }
            }

            return JsonConvert.SerializeObject(output, Formatting.Indented);
        }


        /// <summary>
        /// Given a set of Regular Expressions, return the full path of the files in a directory that match one of the expressions
        /// and fall between two dates.
        /// </summary>
        /// <param name="startDateLocal"></param>
        /// <param name="endDateLocal"></param>
        /// <param name="sourceDirectory"></param>
        /// <param name="patterns"></param>
        /// <param name="searchOption"></param>
        /// <returns></returns>
        public static IEnumerable<string> CollectFilesInRange(DateTime startDateLocal, DateTime endDateLocal, string sourceDirectory, string[] patterns = null, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            // No patterns means match everything: the empty entry becomes ".*" below.
            if (patterns == null || patterns.Length == 0)
            {
                patterns = new string[] { string.Empty };
            }

            List<Regex> regex = new List<Regex>();
            foreach (var pal in patterns)
            {
                var pattern = pal;

                if (string.IsNullOrEmpty(pattern))
                {
                    pattern = ".*";
                }
                // Patterns are case-insensitive and unanchored regex, so "log" matches
                // "catalog.txt". An invalid pattern throws on the first MoveNext, not at the call.
                regex.Add(new Regex(pattern, RegexOptions.IgnoreCase));
            }

            foreach (var fileName in Directory.GetFiles(sourceDirectory, "*", searchOption))
            {
                FileInfo info = new FileInfo(fileName);
                // Matching uses the file name only. The date range is inclusive at both ends. Kind
                // is ignored by the comparison, so pass local times. If start is after end,
                // nothing is returned.
                if (regex.FirstOrDefault(p => p.IsMatch(info.Name)) != null
                    && info.LastWriteTime >= startDateLocal
                    && info.LastWriteTime <= endDateLocal)
                {
                    yield return fileName;
                }
            }
        }


        /// <summary>
        /// Given a file path with wildcards, return each file that matches that pattern in that folder.
        /// Typically specified in PAL using {&lt;filepath&gt;}
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static IEnumerable<string> CollectFilesWithPattern(string filePath)
        {
            // For C:\logs\app*.txt: folder C:\logs, pattern app*.txt. Wildcards work only in the
            // file part. A bare file name has no folder, so it yields nothing.
            var folderPath = Path.GetDirectoryName(filePath);
            var fileSearchPattern = Path.GetFileName(filePath);

            if (Directory.Exists(folderPath))
            {
                foreach (var outputFile in Directory.GetFiles(folderPath, fileSearchPattern))
                {
                    yield return outputFile;
                }
            }
        }
    }
}
