using System;

namespace RbaLib
{
    /// <summary>
    /// Work-arounds enabled by the EnableKludges configuration value, read as a bit set.
    /// </summary>
    [Flags]
    internal enum KludgeOptions
    {
        AssumeUnencrypted = 1,
        ManualEntryHack = 2,
    }
}
