using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SQLScriptBatcher
{
    /// <summary>
    /// A T-SQL script split into batches on lines that hold only GO, as sqlcmd does.
    /// </summary>
    class SqlScript
    {
        private static int _loadCount;

        private static readonly Regex GoLine = new Regex(@"^\s*GO\s*(--.*)?$", RegexOptions.IgnoreCase);
        private static readonly Regex CreateTable = new Regex(@"\bcreate\s+table\s+(" + NamePattern + ")", RegexOptions.IgnoreCase);
        private static readonly Regex TableUse = new Regex(@"\b(?:from|join|into|update|references|table)\s+(" + NamePattern + ")", RegexOptions.IgnoreCase);
        private const string NamePattern = @"(?:\[[^\]]+\]|[A-Za-z_#][\w#]*)(?:\.(?:\[[^\]]+\]|[A-Za-z_][\w]*))?";

        private SqlScript(string name, string[] batches)
        {
            Name = name;
            Batches = batches;
            BatchTitles = batches.Select(GetBatchTitle).ToArray();
            // Scripts keep the order they were loaded in unless their dependencies say otherwise.
            Order = Interlocked.Increment(ref _loadCount);
        }

        public string Name { get; private set; }

        public string[] Batches { get; private set; }

        public int BatchCount
        {
            get { return Batches.Length; }
        }

        public string[] BatchTitles { get; private set; }

        public int Order { get; private set; }

        /// <summary>
        /// Reads the whole source and splits it into batches; a batch keeps its trailing newline,
        /// and a script without GO is one batch.
        /// </summary>
        public static SqlScript Load(IFileSource source)
        {
            string text;
            using (var reader = new StreamReader(source.OpenFile(), Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();
            }
            text = text.Replace("\r\n", "\n");

            var lines = text.Split('\n').ToList();
            // A final newline leaves one empty piece, which is not a line.
            if (lines.Count > 1 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);

            var batches = new List<string>();
            var current = new StringBuilder();
            foreach (var line in lines)
            {
                if (GoLine.IsMatch(line))
                {
                    batches.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(line).Append('\n');
            }
            if (current.ToString().Trim().Length != 0 || batches.Count == 0)
                batches.Add(current.ToString());

            return new SqlScript(source.Name, batches.Select(b => b.Trim().Length == 0 ? "" : b).ToArray());
        }

        /// <summary>
        /// The first non-blank line of a batch, without its comment marker.
        /// </summary>
        private static string GetBatchTitle(string batch)
        {
            foreach (var line in batch.Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith("--", StringComparison.Ordinal))
                    t = t.Substring(2).Trim();
                if (t.Length != 0)
                    return t;
            }
            return "";
        }

        private static string NormalizeName(string name)
        {
            var parts = name.Split('.').Select(p => p.Trim('[', ']').ToLowerInvariant()).ToArray();
            return parts.Length == 1 ? "dbo." + parts[0] : string.Join(".", parts);
        }

        public IEnumerable<string> GetTablesCreated()
        {
            return Batches.SelectMany(b => CreateTable.Matches(b).Cast<Match>())
                .Select(m => NormalizeName(m.Groups[1].Value))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Tables the script reads, writes, alters or points foreign keys at, other than the ones
        /// it creates itself; temporary tables are left out.
        /// </summary>
        public IEnumerable<string> GetTablesReferenced()
        {
            var created = new HashSet<string>(GetTablesCreated());
            return Batches.SelectMany(b => TableUse.Matches(b).Cast<Match>())
                .Select(m => m.Groups[1].Value)
                .Where(n => !n.StartsWith("#", StringComparison.Ordinal) && !n.StartsWith("@", StringComparison.Ordinal))
                .Select(NormalizeName)
                .Where(n => !created.Contains(n))
                .Distinct()
                .ToArray();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
