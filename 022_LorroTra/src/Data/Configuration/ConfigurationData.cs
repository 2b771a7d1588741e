/*
 * Holds reader configuration values; ApplicationSerialNumber starts as an empty string and the
 * other properties start at their type defaults.
 */
using melmelor;

namespace LorroTra.Data.Configuration
{
    public class ConfigurationData
    {
        public string ApplicationSerialNumber { get; set; } = string.Empty;
        public string ReaderVersion { get; set; }
        public ReaderVersionInfo VersionInfo { get; set; }
        public bool DolErrorOccured { get; set; }
    }
}
