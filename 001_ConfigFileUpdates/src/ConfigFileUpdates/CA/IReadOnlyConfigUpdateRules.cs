using System;
using System.Collections.Generic;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// The edits to make to one config file.
    /// </summary>
    public interface IReadOnlyConfigUpdateRules
    {
        string InPlaceConfigPath { get; }

        /// <summary>
        /// An XDT file applied first, when it exists.
        /// </summary>
        string TransformPath { get; }

        IReadOnlyList<string> AppSettings_Remove { get; }

        IReadOnlyDictionary<string, string> AppSettings_Insert { get; }

        IReadOnlyList<string> ConfigSections_Remove { get; }

        /// <summary>
        /// Section name to (allowDefinition, type, configSource).
        /// </summary>
        IReadOnlyDictionary<string, Tuple<string, string, string>> ConfigSections_Insert { get; }

        IReadOnlyDictionary<string, string> XPath_Insert { get; }

        /// <summary>
        /// Section name to the configSource file it must live in.
        /// </summary>
        IReadOnlyDictionary<string, string> ForcedConfigSources { get; }
    }
}
