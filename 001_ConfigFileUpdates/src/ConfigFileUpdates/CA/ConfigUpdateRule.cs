using System;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// How an installed config file is treated when a new one arrives.
    /// </summary>
    [Flags]
    public enum ConfigUpdateRule
    {
        /// <summary>The new file replaces the installed one, then the rules are applied.</summary>
        Allow = 0,

        /// <summary>The installed file stays and the rules are applied to it.</summary>
        PreferInPlace = 1,

        /// <summary>Settings are carried from the new (side-by-side) file, not the installed one.</summary>
        ImportSideBySide = 2,

        /// <summary>Settings of the installed file are not carried forward.</summary>
        IgnoreInPlace = 4,

        /// <summary>The file is never rewritten.</summary>
        NoEdit = 8,

        /// <summary>Least change: keep the installed file.</summary>
        MIN = PreferInPlace,

        IGNORE = IgnoreInPlace,
    }
}
