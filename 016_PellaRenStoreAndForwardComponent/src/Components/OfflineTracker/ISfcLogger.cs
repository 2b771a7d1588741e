using System;

namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// Logger the store-and-forward components write to.
    /// </summary>
    public interface ISfcLogger
    {
        void Log(string message);

        void Log(string format, params object[] args);

        void LogMessage(Exception e);

        void LogMessage(string message);

        void LogMessage(string format, params object[] args);

        void LogMessage(LogLevel level, string message);

        void LogMessage(LogLevel level, string format, params object[] args);
    }
}
