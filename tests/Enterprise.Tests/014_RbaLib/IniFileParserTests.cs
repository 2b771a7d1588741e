using System.Collections.Generic;
using System.IO;
using MsrLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The INI reader behind the terminals' configuration files: each "key = value" line is reported
    /// with its key and value trimmed and the column where each starts.
    /// </summary>
    public class IniFileParserTests
    {
        [Fact]
        public void BlanksAroundTheEqualsSignAreNotPartOfTheValue()
        {
            var entries = new List<IniFileEntry>();
            IniFileParser.Parse(new StringReader("[Main]\nMerchantID = 12345\n"), e =>
            {
                if (e.EntryType == IniEntryType.Entry)
                    entries.Add(e);
            });

            IniFileEntry entry = Assert.Single(entries);
            Assert.Equal("MerchantID", entry.Key);
            Assert.Equal("12345", entry.Value);
            Assert.Equal(14, entry.ValueColumn);
        }
    }
}
