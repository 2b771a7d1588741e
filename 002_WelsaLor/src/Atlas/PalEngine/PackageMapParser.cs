/*
 * Builds a dictionary from a package map in which every non-blank, non-comment line must read "map
 * <from> <to>".
 */
using System;
using System.Collections.Generic;
using System.IO;
using MiscUtil;


namespace Atlas.PalEngine
{
    class PackageMapParser
    {
        public static Dictionary<string, string> ParsePackageMap(TextReader rdr)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            LineReader line = new LineReader(rdr);
            string entry;


            while((entry = line.ReadCooked()) != null) {
                CommandLineParser clp = CommandLineParser.Parse(entry);


                if(clp.Arguments.Length != 3 || clp.Arguments[0] != "map") {
                    // Any other shape throws, and the message reports the count kept by
                    // LineReader.
                    throw new Exception(String.Format("Line {0}: Invalid mapping rule", line.LineNumber));
                }
                // Dictionary.Add throws on a repeated first argument, so a duplicate mapping fails
                // the parse.
                map.Add(clp.Arguments[1], clp.Arguments[2]);
            }


            // An input with no mapping lines gives null, not an empty dictionary.
            return (map.Count > 0) ? map : null;
        }
    }
}
