using System;
using System.Collections.Generic;

namespace Atlas.PalEngine
{

    /* This will be instantiated, filled in and discarded.  No need to document. */
    public class PalProfileManifest
    {
        public System.Uri BaseUri;
        public PalProfileManifestEntry[] Entries;

        public PalProfileManifest()
        {
        }
    }

    /* This will be instantiated, filled in and discarded.  No need to document. */
    public class PalProfileManifestEntry
    {
        private string _filename;
        /// <summary>
        /// Name of the profile file where this entry is defined or an empty string (if not defined in a profile).
        /// </summary>
        public string SourceFilename { get { return this._filename; } 
                               set { this._filename = value; } }
        
        private int _lineNumber;
        /// <summary>
        /// Line number of the profile file where this entry is defined or -1 (if not defined in a profile).
        /// </summary>
        public int SourceLineNumber { get { return this._lineNumber; } 
                              set { this._lineNumber = value; } }
        
        private string _rawText;
        /// <summary>
        /// Command from the profile as parsed.
        /// </summary>
        public string SourceText { get { return this._rawText; } 
                         set { this._rawText = value; } }
        
        private string _packageDirectoryName;
        /// <summary>
        /// Name of the package directory within the ProfileDirectory.
        /// </summary>
        public string PackageDirectoryName { get { return this._packageDirectoryName; } 
                                   set { this._packageDirectoryName = value; } }

        public PalProfileManifestEntry()
        {
        }
    }

    public static class PalProfileManifestParser
    {
        /// <summary>
        /// Builds one entry per line returned by ReadCooked. The result is all or nothing: the
        /// first line that fails to parse makes the whole profile null and drops earlier entries.
        /// Input with no lines gives a manifest with zero entries, not null.
        /// </summary>
        public static PalProfileManifest ParseManifest(PalProfileParseContext ctx)
        {
            IPalLogger Logger = ctx.Logger;
            PalComponentLogger ComponentLogger = new PalComponentLogger(Logger, ComponentName);

            PalProfileManifest ret = new PalProfileManifest();
            ret.BaseUri = ctx.Location;

            LineReader yaml = new LineReader(ctx.Contents);

            List< PalProfileManifestEntry > entries = new List<PalProfileManifestEntry>();

            string line;
            while ((line = yaml.ReadCooked()) != null)
            {
                if (ComponentLogger.DebugMode)
                    ComponentLogger.LogMessage("*** Line {0}: PROFILE COMMAND: '{1}'", yaml.LineNumber, line);

                PalProfileCommandParser pcp = new PalProfileCommandParser(ctx);
                PalProfileManifestEntry entry = pcp.ParseCommand(line);
                if (entry == null)
                {
                    ComponentLogger.LogMessage("*** ERROR *** Line {0}: invalid package specification", yaml.LineNumber);
                    return null;
                }

                // Source name, line number and text are kept on each entry for diagnostics.
                entry.SourceFilename = PalEngineUtil.GetLocationName(ret.BaseUri);
                entry.SourceLineNumber = yaml.LineNumber;
                entry.SourceText = line;

                entries.Add(entry);
            }

            ret.Entries = entries.ToArray();

            return ret;
        }

        const string ComponentName = "PalProfileManifestParser";
    }

    public class PalProfileParseContext
    {
        public System.Uri Location;
        public System.IO.TextReader Contents;
        /*
         * Optional.
         */
        public IPalLogger Logger;
        public System.Collections.IDictionary PlaceholderValues;
        public Dictionary<string, string> PackageLocationMap;

        public PalProfileParseContext()
        {
        }
    }
}
