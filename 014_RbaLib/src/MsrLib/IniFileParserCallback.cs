using System;
using MsrLib.Logging;

namespace MsrLib {
    // -- delegates for defining callback functions
    internal delegate void IniFileParserCallback(IniFileEntry entry);
    /// <summary>
    /// Gets each raw line, where IniFileParserCallback gets parsed entries.
    /// </summary>
    internal delegate void IniFileParserPerLineCallback(String entry);

    // -- enumerations defining what is "read back" in the callback
    internal enum IniEntryType
    {
        /// <summary>
        /// Order of callbacks: SectionStart, its Entry items, SectionEnd, and FileEnd last.
        /// </summary>
        SectionStart = 0,
        Entry = 1,
        SectionEnd = 2,
        FileEnd = 3
    }
}
