using static RamLib.RamMsrDevice;
using static RamLib.RamMsrDevice.StandardRamCommands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MsrLib;

namespace RbaLib.Ram
{
    /// <summary>
    /// Class defining a valid BIN List. This can be sent to the RAM to provide BIN range data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A valid List defines a list of bins (default amount is 99).
    /// </para>
    /// The first section (META) contains meta data regarding the list, it must contain:
    /// <para>
    /// Version - A decimal whole number used as a "version" of the list.
    /// <br /><br />
    /// Supplemental - A boolean used to indicate whether or not this is a "supplemental" list.A supplemental
    /// list behaves differently to a full list, namely it doesn't clear the RAM before defining
    /// its entries.This is good if you wish to only add a few BINs, or if you have a "partial"
    /// update to deliver to the RAM.
    /// </para>
    /// <br />
    /// As mentioned above, a list should contain several numbered bin sections. The format is:
    /// [BinIndex:x]
    /// where x is between 01 and 99. The contents of each section should be BIN entries.
    /// These entries are any log data entries that would match the BIN number expected.
    /// For example:
    /// <br />
    /// [BinIndex:01]
    /// <para>
    /// ;Track2Data=123456    // matches BIN 123456, plus characters control
    /// </para>
    /// <para>
    /// Track2Data=150601    // matches BIN 150601
    /// </para>
    /// <para>
    /// ;Track1Data=40089.* // matches BIN 40089 with any remaining track1 data
    /// </para>
    /// </remarks>
    internal class BinList : IRamIniFile
    {
        #region Constants

        private const string HEADER_META = "META";
        private const string HEADER_BININDEX = "BININDEX";
        private const string KEY_META_VERSION = "VERSION";
        private const string KEY_META_SUPPLEMENTAL = "SUPPLEMENTAL";

        #endregion Constants

        #region IRamIniFile Members

        /// <summary>
        /// The File associated with this INI data
        /// </summary>
        /// <remarks>
        /// For static settings files, this will be a constant
        /// </remarks>
        public string FileName
        {
            get { return "BINLIST.INI"; }
        }

        /// <summary>
        /// Called when a line of the INI file has been parsed into a name=value pair.
        /// </summary>
        /// <param name="entry">An object containing the Ini Entry</param>
        public void ProcessIniEntry(IniFileEntry entry)
        {
            try
            {
                // Only name=value lines are used; section headers, comments and blank lines are
                // skipped.
                if (entry.EntryType != IniEntryType.Entry)
                {
                    return;
                }

                // Section names and keys are compared in upper case, so [Meta] and [META] are both
                // accepted.
                if (entry.SectionName.ToUpperInvariant() == HEADER_META)
                {
                    switch (entry.Key.ToUpperInvariant())
                    {
                        case KEY_META_VERSION:
                            int result;
                            // A Version that does not parse is recorded in LoadErrors, and the
                            // previous value, 0 by default, is kept.
                            if (int.TryParse(entry.Value, out result))
                            {
                                Version = result;
                            }
                            else
                            {
                                this.LoadErrors.Add("[BinList] Invalid Version specified");
                            }

                            break;

                        case KEY_META_SUPPLEMENTAL:
                            bool resultBool;
                            // bool.TryParse accepts only "true" or "false", in any case; a value
                            // like "1" or "yes" is recorded as an error.
                            if (bool.TryParse(entry.Value, out resultBool))
                            {
                                Supplemental = resultBool;
                            }
                            else
                            {
                                this.LoadErrors.Add("[BinList] Invalid Supplemental setting specified");
                            }

                            break;
                    }
                    // Unrecognized META keys are ignored without an error.
                    return;
                }

                // BIN entries are matched on SectionClass, the part before the colon in
                // [BinIndex:xx], while SectionName holds the index that is stored.
                if (entry.SectionClass.ToUpperInvariant() == HEADER_BININDEX)
                {
                    // The whole raw line is the key, so an identical line seen again replaces the
                    // earlier entry and takes the later section's index. Each distinct line
                    // belongs to exactly one section.
                    Bins[entry.RawLine] = entry.SectionName;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into a load error instead of being thrown, so one bad
                // line does not stop the rest of the file from loading. For example: "Error at
                // line 12(VERSION): message".
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Error at line {0}", entry.LineNumber);
                if (entry.EntryType == IniEntryType.Entry && !string.IsNullOrEmpty(entry.Key))
                {
                    sb.AppendFormat("({0})", entry.Key);
                }

                sb.Append(": ");
                sb.Append(ex.Message);
                LoadErrors.Add(sb.ToString());
            }
        }
        #endregion IRamIniFile Methods

        /// <summary>
        /// Gets the version of this BIN List (if set).
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Gets a value indicating weather this BIN List is supplemental (if set).
        /// </summary>
        public bool Supplemental { get; private set; }

        /// <summary>
        /// Checks if this list contains any entries.
        /// </summary>
        /// <returns>True if there are entries, false otherwise</returns>
        public bool HasEntries()
        {
            return Bins.Any();
        }

        /// <summary>
        /// Load the Bins from text into this object
        /// </summary>
        /// <param name="content">Text file containing the bin list contents</param>
        public void Load(TextReader content)
        {
            // Entries add to this instance's existing Bins and LoadErrors. Loading twice merges
            // the two files and does not reset anything.
            IniFileParser.Parse(content, new IniFileParserCallback(ProcessIniEntry));
        }

        /// <summary>
        /// Writes the Bins into the RAM via commands
        /// </summary>
        /// <param name="device">Provider of the RAM config manager</param>
        public void WriteToDevice(IRamConfigurationManager device)
        {
            // The check runs before anything is sent, so an unsupported device is never cleared.
            if (!device.CompatibilityMode.SupportsBinList)
            {
                throw new NotSupportedException("Bin List functionality not supported on this version");
            }

            // A full list is cleared before the ranges are written; a supplemental list adds to
            // the existing ranges.
            if (!Supplemental)
            {
                device.SendConfigMessage(
                    new BinListClearCommand(),
                    "Unable to clear BIN List, aborting Bin write",
                    "BIN List successfully cleared.");
            }

            // Materialized once so that the "section i of n" messages report a fixed total.
            SubmitBinRangesCommand[] commands = SubmitBinRangesCommand.CreateBinRangeCommands(Bins).ToArray();
            for (int i = 0; i < commands.Length; i++)
            {
                device.SendConfigMessage(
                    commands[i],
                    string.Format("Error Loading BinList.ini section {0} of {1}", i + 1, commands.Length),
                    string.Format("Loaded BinList.ini section {0} of {1}", i + 1, commands.Length));
            }
        }

        /// <summary>
        /// Reconstructs the BinList into a format closely resembling the original file contents (but might not be identical).
        /// </summary>
        /// <returns>String containing each line of the file</returns>
        public string[] FileLines()
        {
            // Lines are regrouped by section index in the order first seen while going through the
            // dictionary, so the order of sections and lines may differ from the source file.
            Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>();
            foreach (KeyValuePair<string, string> kvp in Bins)
            {
                if (!sections.ContainsKey(kvp.Value))
                {
                    sections.Add(kvp.Value, new List<string>());
                }
                sections[kvp.Value].Add(kvp.Key);
            }
            List<string> lines = new List<string>();

            // Build [Meta] Section
            lines.Add("[Meta]");
            // Keys are written in upper case and the header as "[Meta]"; both still parse, because
            // the reader compares in upper case.
            lines.Add(String.Format("{0}={1}", KEY_META_VERSION, Version));
            // Supplemental is written as "True" or "False", which bool.TryParse reads back.
            lines.Add(String.Format("{0}={1}", KEY_META_SUPPLEMENTAL, Supplemental));

            // Build [BinIndex:xx] sections:
            foreach (KeyValuePair<string, List<string>> kvp in sections)
            {
                // Each key is a full raw line, so the BIN entries are written back exactly as they
                // were read.
                lines.Add("[BinIndex:" + kvp.Key + "]");
                foreach (string s in kvp.Value)
                {
                    lines.Add(s);
                }
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Gets all BIN sections, each with multiple BIN entries
        /// </summary>
        public IDictionary<string, string> Bins { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Configuration errors for the Load Config
        /// </summary>
        public IList<string> LoadErrors { get; } = new List<string>();

        /// <summary>
        /// Dictionary of General Values
        /// </summary>
        public Dictionary<String, String> Values { get; } = new Dictionary<string, string>();
    }
}
