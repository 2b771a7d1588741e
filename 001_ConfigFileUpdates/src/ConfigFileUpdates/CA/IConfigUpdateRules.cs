using System;
using System.Collections.Generic;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// Writable view of a rule set.
    /// </summary>
    public interface IConfigUpdateRules : IReadOnlyConfigUpdateRules
    {
        new IList<string> AppSettings_Remove { get; }

        new IDictionary<string, string> AppSettings_Insert { get; }

        new IList<string> ConfigSections_Remove { get; }

        new IDictionary<string, Tuple<string, string, string>> ConfigSections_Insert { get; }

        new IDictionary<string, string> XPath_Insert { get; }

        new IDictionary<string, string> ForcedConfigSources { get; }
    }
}
