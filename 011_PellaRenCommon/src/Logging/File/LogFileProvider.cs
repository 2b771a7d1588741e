using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PellaRen.Common.Logging.File
{
    /// <summary>
    /// Logger provider that writes every category to one LogFileAsync built from the bound
    /// settings.
    /// </summary>
    public class LogFileProvider<T> : ILoggerProvider where T : LogSettings, new()
    {
        private readonly LogFileAsync _logFile;

        public LogFileProvider(IOptions<T> settings)
        {
            _logFile = new LogFileAsync(settings.Value);
        }

        public ILogger CreateLogger(string categoryName) => _logFile;

        public void Dispose() => _logFile.Dispose();
    }
}
