using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PellaRen.Common.Logging.File
{
    /// <summary>
    /// Settings of the rolling log file written by LogFileAsync. Relative log directories are
    /// under BaseDataDirectory.
    /// </summary>
    public class LogSettings
    {
        public LogLevel LogThreshold { get; set; } = LogLevel.Information;

        public virtual string DataDirectoryPath { get; set; } = ".";

        public virtual string BaseDataDirectory => Environment.ExpandEnvironmentVariables(DataDirectoryPath);

        public string LogDirectory { get; set; } = "log";

        public string LogDirectoryPath => Path.Combine(BaseDataDirectory, Environment.ExpandEnvironmentVariables(LogDirectory));

        public virtual string LogFilePrefix { get; set; } = "log";

        public string LogFileExtension { get; set; } = "log";

        public long LogMaxFileLength { get; set; } = 1000000;

        public bool FormatAsXml { get; set; } = false;

        /// <summary>
        /// The date the file sink puts into a daily file name, e.g. Rus_20240131.log.
        /// </summary>
        public string LogFileDateFormat { get; set; } = "yyyyMMdd";

        public string[] LogFileDateFormatPatternMatch { get; set; } = new[] { @"_[0-9]{8}(_[0-9]+)?\.[A-Za-z]+$" };
    }
}
