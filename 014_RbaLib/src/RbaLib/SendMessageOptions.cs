using System;

namespace RbaLib
{
    /// <summary>
    /// Options of a message sent to a terminal. NoTrace keeps the message out of the trace log
    /// (it carries sensitive data).
    /// </summary>
    [Flags]
    public enum SendMessageOptions
    {
        None = 0,
        NoTrace = 1,
    }
}
