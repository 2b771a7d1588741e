/*
 * Root of the UPP configuration JSON, combining the audio, manual-entry and payment sections with
 * a format version number. Serialize writes it with Newtonsoft, and Deserialize rebuilds it
 * through the single constructor, which replaces any missing section with a default-built one. A
 * round trip of a partial file therefore yields a complete object. Equality and hashing cover the
 * version and all three sections.
 */
using Newtonsoft.Json;
using RbaLib.Upp.Configuration.Audio;
using RbaLib.Upp.Configuration.ManualEntry;
using RbaLib.Upp.Configuration.PaymentSettings;
using System;
using System.Collections.Generic;

namespace RbaLib.Upp.Configuration
{
    /// <summary>
    ///     Upp configuration file root container
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class UppConfigurationFile : IEquatable<UppConfigurationFile>
    {
        /// <summary>
        /// The constructor stores whatever version it is given, and nothing here compares that
        /// version against this constant.
        /// </summary>
        public const int CurrentVersion = 1;

        public const string DefaultFileName = "FPUPPCONFIG.JSN";

        /// <summary> A number which indicates which version of the configuration is currently in use. </summary>
        [JsonProperty]
        public int Version { get; }

        [JsonProperty]
        public AudioConfig Audio { get; }

        [JsonProperty]
        public ManualEntryConfig ManualEntry { get; }

        [JsonProperty]
        public PaymentSettingsConfig PaymentSettings { get; }

        public UppConfigurationFile(int version, AudioConfig audio, ManualEntryConfig manualEntry,
            PaymentSettingsConfig paymentSettings)
        {
            Version = version;
            // Missing sections are built with null or false arguments, so each falls back to its
            // own defaults; PaymentSettings therefore ends with an exponent of 2 and permissive
            // cashback.
            Audio = audio ?? new AudioConfig(false, null);
            ManualEntry = manualEntry ?? new ManualEntryConfig(null);
            PaymentSettings = paymentSettings ?? new PaymentSettingsConfig(null, null, null);
        }

        /// <summary> Serializes to JSON. </summary>
        /// <param name="minified"> Output is minified when this is true. </param>        
        public string Serialize(bool minified = true)
        {
            // With DefaultValueHandling.Ignore, values equal to their type's default, such as a
            // Version of 0 or a false flag, are left out unless a property sets its own handling,
            // and NullValueHandling.Ignore drops null members. Deserialize hands such absent
            // values to the constructor as their type's default again.
            return JsonConvert.SerializeObject(this, minified ? Formatting.None : Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }

        /// <summary>
        /// Attempts to create an instance of <see cref="UppConfigurationFile"/> from the contents within <paramref name="src"/>.
        /// </summary>
        /// <param name="src">JSON containing values which match the <see cref="UppConfigurationFile"/> structure.</param>
        public static UppConfigurationFile Deserialize(string src)
        {
            // Empty text is rejected with ArgumentNullException just as null is. Text such as the
            // JSON literal null still passes this check and makes DeserializeObject return null.
            if (string.IsNullOrEmpty(src))
                throw new ArgumentNullException(nameof(src));

            return JsonConvert.DeserializeObject<UppConfigurationFile>(src,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
        }

        public override bool Equals(object obj) => Equals(obj as UppConfigurationFile);

        /// <summary>
        /// EqualityComparer.Default tolerates a null section, though the constructor never leaves
        /// one null.
        /// </summary>
        public bool Equals(UppConfigurationFile other) =>
            other != null &&
            Version == other.Version &&
            EqualityComparer<AudioConfig>.Default.Equals(Audio, other.Audio) &&
            EqualityComparer<ManualEntryConfig>.Default.Equals(ManualEntry, other.ManualEntry) &&
            EqualityComparer<PaymentSettingsConfig>.Default.Equals(PaymentSettings, other.PaymentSettings);

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 614235400;
                hashCode = hashCode * -1521134295 + Version.GetHashCode();
                hashCode = hashCode * -1521134295 + EqualityComparer<AudioConfig>.Default.GetHashCode(Audio);
                hashCode = hashCode * -1521134295 + EqualityComparer<ManualEntryConfig>.Default.GetHashCode(ManualEntry);
                hashCode = hashCode * -1521134295 + EqualityComparer<PaymentSettingsConfig>.Default.GetHashCode(PaymentSettings);
                return hashCode;
            }
        }

        public static bool operator ==(UppConfigurationFile left, UppConfigurationFile right) => EqualityComparer<UppConfigurationFile>.Default.Equals(left, right);

        public static bool operator !=(UppConfigurationFile left, UppConfigurationFile right) => !(left == right);
    }
}
