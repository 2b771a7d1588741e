using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RbaLib.Upp.Configuration.ManualEntry
{
    /// <summary>
    /// The manual entry section of the UPP configuration file: the CVV and expiry date prompts of
    /// dynamic manual entry for each card type.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class ManualEntryConfig : IEquatable<ManualEntryConfig>
    {
        [JsonProperty]
        public List<DynamicManualEntryConfig> DynamicManualEntry { get; }

        public ManualEntryConfig(List<DynamicManualEntryConfig> dynamicManualEntry)
        {
            DynamicManualEntry = dynamicManualEntry ?? new List<DynamicManualEntryConfig>();
        }

        public override bool Equals(object obj) => Equals(obj as ManualEntryConfig);

        public bool Equals(ManualEntryConfig other) =>
            other != null &&
            DynamicManualEntry.SequenceEqual(other.DynamicManualEntry);

        public override int GetHashCode()
        {
            unchecked
            {
                return 1740121549 * -1521134295 + DynamicManualEntry.Count.GetHashCode();
            }
        }
    }
}
