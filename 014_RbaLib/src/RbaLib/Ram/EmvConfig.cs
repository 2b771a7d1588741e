using System;
using System.Collections.Generic;
using System.IO;
using MsrLib;
using RamLib;

namespace RbaLib.Ram
{
    /// <summary>
    /// The terminal's EMV.INI: "AID:Defaults:&lt;tag&gt;" terminal defaults, "AID:&lt;aid&gt;:&lt;tag&gt;"
    /// contact and "CLESSAID:&lt;aid&gt;:&lt;tag&gt;" contactless AID tags, and "CAKeys:&lt;rid,index,
    /// modulus,exponent,hash&gt;" public keys, stored like RamConfiguration as "Section:Key" entries.
    /// Applying it sends the AIDs and keys to the terminal.
    /// </summary>
    internal class EmvConfig : Dictionary<string, string>, IRamIniFile
    {
        private const string METASUPPLEMENTAL = "Meta:Supplemental";
        private const string CAKEYS = "CAKeys:";

        public string FileName { get { return "EMV.INI"; } }

        public bool Supplemental
        {
            get
            {
                bool value;
                return TryGetValue(METASUPPLEMENTAL, out string s) && bool.TryParse(s, out value) && value;
            }
        }

        public IList<string> LoadErrors { get; } = new List<string>();

        public bool HasEntries()
        {
            return Count > 0;
        }

        public void Load(TextReader textReader)
        {
            IniFileParser.Parse(textReader, ProcessIniEntry);
        }

        /// <summary>
        /// Merges another configuration (a supplement) over this one: its entries replace or add.
        /// </summary>
        public void Load(EmvConfig other)
        {
            foreach (KeyValuePair<string, string> kvp in other)
                this[kvp.Key] = kvp.Value;
        }

        public void ProcessIniEntry(IniFileEntry entry)
        {
            try
            {
                if (entry.EntryType != IniEntryType.Entry)
                    return;

                string entryKey = $"{entry.SectionName}:{entry.Key}";
                if (!string.IsNullOrEmpty(entry.SectionClass))
                    entryKey = $"{entry.SectionClass}:{entryKey}";

                this[entryKey] = entry.Value;
            }
            catch (Exception ex)
            {
                LoadErrors.Add("Error at line " + entry.LineNumber + ": " + ex.Message);
            }
        }

        public void WriteToDevice(IRamConfigurationManager device)
        {
            var terminalDefaults = new Dictionary<string, string>();
            var aidElements = new Dictionary<string, AidTagData>();
            var publicKeys = new List<RamPublicKeyConfiguration>();
            byte priority = 0;

            foreach (KeyValuePair<string, string> kvp in this)
            {
                if (kvp.Key.StartsWith(RamLib.RamMsrDevice.INI_AID_DEFAULTS))
                    terminalDefaults[kvp.Key.Substring(RamLib.RamMsrDevice.INI_AID_DEFAULTS.Length)] = kvp.Value;
                else if (kvp.Key.StartsWith(RamLib.RamMsrDevice.INI_CONTACT_AID))
                    device.ParseAid(kvp.Key, kvp.Value, RamLib.RamMsrDevice.INI_CONTACT_AID, aidElements, ref priority, false);
                else if (kvp.Key.StartsWith(RamLib.RamMsrDevice.INI_CONTACTLESS_AID))
                    device.ParseAid(kvp.Key, kvp.Value, RamLib.RamMsrDevice.INI_CONTACTLESS_AID, aidElements, ref priority, true);
                else if (kvp.Key.StartsWith(CAKEYS))
                    publicKeys.Add(RamPublicKeyConfiguration.ParseKey(kvp.Key.Substring(CAKEYS.Length)));
            }

            var aids = new List<AidData>();
            foreach (AidTagData aid in aidElements.Values)
                aids.Add(device.ParseAid(aid, terminalDefaults));

            device.WriteEmvToDevice(terminalDefaults, aids, publicKeys);
        }

        public string[] FileLines()
        {
            return RamIniConfigHelpers.ConvertDictionaryToIniLines(this);
        }
    }
}
