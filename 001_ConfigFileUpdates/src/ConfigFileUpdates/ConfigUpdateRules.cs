/*
 * Holds one set of config update rules and exposes the same collections through a read-only
 * interface and a writable interface. The copy constructor gives the new instance its own lists
 * and dictionaries, so adding or removing rules on it leaves the source unchanged. The path
 * constructor starts every collection empty. The explicit interface members return the very same
 * instances, so changes made through `IConfigUpdateRules` are visible through
 * `IReadOnlyConfigUpdateRules`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigFileUpdates.CA;

namespace ConfigFileUpdates
{
    public class ConfigUpdateRules : IConfigUpdateRules
    {
        public ConfigUpdateRules(IReadOnlyConfigUpdateRules existing)
        {
            // Checked before any member of `existing` is read.
            existing.ThrowIfNull(nameof(existing));

            this.InPlaceConfigPath = existing.InPlaceConfigPath;
            this.TransformPath = existing.TransformPath;

            // `ToList` and `ToDictionary` copy the containers but not their elements. The tuples
            // and strings stay shared, and each copied dictionary uses the default key comparer
            // whatever comparer the source used.
            this.AppSettings_Remove = existing.AppSettings_Remove.ToList();
            this.AppSettings_Insert = existing.AppSettings_Insert.ToDictionary(x => x.Key, x => x.Value);

            this.ConfigSections_Remove = existing.ConfigSections_Remove.ToList();
            this.ConfigSections_Insert = existing.ConfigSections_Insert.ToDictionary(x => x.Key, x => x.Value);
            this.XPath_Insert = existing.XPath_Insert.ToDictionary(x => x.Key, x => x.Value);
            this.ForcedConfigSources = existing.ForcedConfigSources.ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Starts a rule set with no rules; only the two paths are required.
        /// </summary>
        public ConfigUpdateRules(string inPlaceConfigPath, string transformPath)
        {
            this.InPlaceConfigPath = inPlaceConfigPath.ThrowIfNull(nameof(inPlaceConfigPath));
            this.TransformPath = transformPath.ThrowIfNull(nameof(transformPath));

            this.AppSettings_Remove = new List<string>();
            this.AppSettings_Insert = new Dictionary<string, string>();

            this.ConfigSections_Remove = new List<string>();
            // Each section name maps to a tuple of three strings, as filled in by
            // `AddAmaUpgradeRules` for `assetManagementSettings`.
            this.ConfigSections_Insert = new Dictionary<string, Tuple<string, string, string>>();

            this.XPath_Insert = new Dictionary<string, string>();

            this.ForcedConfigSources = new Dictionary<string, string>();
        }

        public string InPlaceConfigPath { get; }
        public string TransformPath { get; }

        public List<string> AppSettings_Remove { get; }
        public Dictionary<string, string> AppSettings_Insert { get; }

        public List<string> ConfigSections_Remove { get; }
        public Dictionary<string, Tuple<string, string, string>> ConfigSections_Insert { get; }

        public Dictionary<string, string> XPath_Insert { get; }

        public Dictionary<string, string> ForcedConfigSources { get; }

        /// <summary>
        /// Each explicit interface member returns the same backing collection as the public
        /// property, not a copy or wrapper.
        /// </summary>
        IReadOnlyList<string> IReadOnlyConfigUpdateRules.AppSettings_Remove => AppSettings_Remove;
        IList<string> IConfigUpdateRules.AppSettings_Remove => AppSettings_Remove;

        IReadOnlyDictionary<string, string> IReadOnlyConfigUpdateRules.AppSettings_Insert => AppSettings_Insert;
        IDictionary<string, string> IConfigUpdateRules.AppSettings_Insert => AppSettings_Insert;

        IReadOnlyList<string> IReadOnlyConfigUpdateRules.ConfigSections_Remove => ConfigSections_Remove;
        IList<string> IConfigUpdateRules.ConfigSections_Remove => ConfigSections_Remove;

        IReadOnlyDictionary<string, Tuple<string, string, string>> IReadOnlyConfigUpdateRules.ConfigSections_Insert => ConfigSections_Insert;
        IDictionary<string, Tuple<string, string, string>> IConfigUpdateRules.ConfigSections_Insert => ConfigSections_Insert;

        IReadOnlyDictionary<string, string> IReadOnlyConfigUpdateRules.XPath_Insert => XPath_Insert;
        IDictionary<string, string> IConfigUpdateRules.XPath_Insert => XPath_Insert;

        IReadOnlyDictionary<string, string> IReadOnlyConfigUpdateRules.ForcedConfigSources => ForcedConfigSources;
        IDictionary<string, string> IConfigUpdateRules.ForcedConfigSources => ForcedConfigSources;
    }
}
