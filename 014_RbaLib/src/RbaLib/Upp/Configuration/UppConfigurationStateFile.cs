using Newtonsoft.Json;
using RbaLib.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RbaLib.Upp.Configuration
{
    /// <summary>
    ///     Upp configuration file root container
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class UppConfigurationStateFile : IEquatable<UppConfigurationStateFile>
    {
        public const int CurrentVersion = 1;

        public const string DefaultFileName = "FPUPPSTATE.JSN";

        /// <summary> A number which indicates which version of the configuration file is currently in use. </summary>
        [JsonProperty]
        public int Version { get; }

        /// <summary> The version of the UPP used to create this file. </summary>
        [JsonProperty]
        public string UppVersion { get; }

        /// <summary> The time which these settings were saved. </summary>
        [JsonProperty]
        public DateTime TimeStamp { get; }

        /// <summary> A collection of name-value pairs of strings. </summary>
        [JsonProperty]
        public ReadOnlyCollection<ConfigurationSetting> ConfigurationSettings { get; }

        /// <summary>
        /// Json.NET constructs this from matching member names. A null list becomes an empty
        /// collection, so ConfigurationSettings is never null and Equals can call SequenceEqual on
        /// it.
        /// </summary>
        public UppConfigurationStateFile(int version, string uppVersion, DateTime timeStamp, IList<ConfigurationSetting> configurationSettings)
        {
            Version = version;
            UppVersion = uppVersion;
            TimeStamp = timeStamp;
            // ReadOnlyCollection wraps the given list without copying it, so later changes made
            // through the caller's list still show through here.
            if (configurationSettings != null)
                ConfigurationSettings = new ReadOnlyCollection<ConfigurationSetting>(configurationSettings);
            else
                ConfigurationSettings = new List<ConfigurationSetting>().AsReadOnly();
        }

        /// <summary> Serializes to JSON. </summary>
        /// <param name="minified"> Output is minified when this is true. </param>        
        public string Serialize(bool minified = true)
        {
            // A default TimeStamp (DateTime.MinValue) or a Version of 0 is left out and reads back
            // as the same value. A null UppVersion is left out and reads back as null.
            return JsonConvert.SerializeObject(this, minified ? Formatting.None : Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }

        /// <summary>
        /// Attempts to create an instance of <see cref="UppConfigurationStateFile"/> from the contents within <paramref name="src"/>.
        /// </summary>
        /// <param name="src">JSON containing values which match the <see cref="UppConfigurationStateFile"/> structure.</param>
        public static UppConfigurationStateFile Deserialize(string src)
        {
            // Empty input also throws ArgumentNullException.
            if (string.IsNullOrEmpty(src))
                throw new ArgumentNullException(nameof(src));

            return JsonConvert.DeserializeObject<UppConfigurationStateFile>(src,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
        }

        public override bool Equals(object obj) => Equals(obj as UppConfigurationStateFile);

        /// <summary>
        /// Settings are compared in order, so the same pairs in a different order make two files
        /// unequal. DateTime == compares ticks only, so timestamps that differ only in Kind count
        /// as equal.
        /// </summary>
        public bool Equals(UppConfigurationStateFile other) =>
            other != null &&
            Version == other.Version &&
            UppVersion == other.UppVersion &&
            TimeStamp == other.TimeStamp &&
            ConfigurationSettings.SequenceEqual(other.ConfigurationSettings);

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing.
            unchecked
            {
                var hashCode = 1386037530;
                hashCode = hashCode * -1521134295 + Version.GetHashCode();
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UppVersion);
                hashCode = hashCode * -1521134295 + TimeStamp.GetHashCode();
                hashCode = hashCode * -1521134295 + ConfigurationSettings.GetSequenceHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Two nulls compare equal, and a null against an instance compares unequal.
        /// </summary>
        public static bool operator ==(UppConfigurationStateFile left, UppConfigurationStateFile right) => EqualityComparer<UppConfigurationStateFile>.Default.Equals(left, right);

        public static bool operator !=(UppConfigurationStateFile left, UppConfigurationStateFile right) => !(left == right);
    }
}
