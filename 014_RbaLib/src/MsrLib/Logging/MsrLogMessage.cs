/*
 * A serializable log record holding a level, a text and a UTC timestamp, all three settable after
 * construction.
 */
using System;

namespace MsrLib.Logging
{
    [Serializable]
    public sealed class MsrLogMessage
    {
        private MsrLogLevel _level;
        private string _message;
        /// <summary>
        /// The field initializer runs before the constructor body, so Timestamp is the creation
        /// time unless it is overwritten.
        /// </summary>
        private DateTime _timestamp = DateTime.UtcNow;

        public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
        public MsrLogLevel Level { get { return _level; } set { _level = value; } }
        public string Message { get { return _message; } set { _message = value; } }

        public MsrLogMessage(MsrLogLevel level, string message)
        {
            Level = level;
            Message = message;
        }
    }
}
