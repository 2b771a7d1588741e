using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RbaLib.Upp.Configuration.Audio
{
    /// <summary>
    /// The audio section of the UPP configuration file: whether cues play at all, and the file of
    /// each cue that differs from its default.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class AudioConfig : IEquatable<AudioConfig>
    {
        [JsonProperty]
        public bool Enabled { get; }

        /// <summary>Cues keyed by their <see cref="AudioCueId"/>.</summary>
        [JsonProperty]
        public Dictionary<string, AudioCue> Cues { get; }

        public AudioConfig(bool enabled, Dictionary<string, AudioCue> cues)
        {
            Enabled = enabled;
            Cues = cues ?? new Dictionary<string, AudioCue>();
        }

        public override bool Equals(object obj) => Equals(obj as AudioConfig);

        public bool Equals(AudioConfig other) =>
            other != null &&
            Enabled == other.Enabled &&
            Cues.Count == other.Cues.Count &&
            Cues.All(c => other.Cues.TryGetValue(c.Key, out var o) && o.File == c.Value.File && o.Enabled == c.Value.Enabled);

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 1360410221;
                hashCode = hashCode * -1521134295 + Enabled.GetHashCode();
                hashCode = hashCode * -1521134295 + Cues.Count.GetHashCode();
                return hashCode;
            }
        }
    }
}
