/*
 * Describes a configuration file that loads from a text reader entry by entry, keeps its load
 * errors and writes itself to a device.
 */
using System.Collections.Generic;
using System.IO;
using MsrLib;

namespace RbaLib.Ram
{
    internal interface IRamIniFile
    {
        string FileName { get; }

        bool Supplemental { get; }

        IList<string> LoadErrors { get; }

        bool HasEntries();

        void Load(TextReader textReader);

        void ProcessIniEntry(IniFileEntry entry);

        void WriteToDevice(IRamConfigurationManager device);

        string[] FileLines();
    }
}
