/*
 * Carries the name of the EMV contactless file used for a zero CVM limit SCA transaction, as an
 * immutable JSON-mapped value whose equality and hash depend only on that one string.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace RbaLib.Upp.Configuration.PaymentSettings
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class EmvConfigurationFilesConfig : IEquatable<EmvConfigurationFilesConfig>
    {
        /// <summary> Name of the EMVCLESS file used for a 0 CVM limit SCA transaction </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("Name of the EMVCLESS file used for a 0 CVM limit SCA transaction")]
        [DefaultValue("")]
        public string ContactlessZeroCvmLimit { get; } = string.Empty;

        /// <summary>
        /// A null name becomes empty, so an absent JSON value and an explicit empty string give
        /// equal instances, and GetHashCode can call ContactlessZeroCvmLimit.GetHashCode without a
        /// null check.
        /// </summary>
        public EmvConfigurationFilesConfig(string contactlessZeroCvmLimit)
        {
            ContactlessZeroCvmLimit = contactlessZeroCvmLimit ?? string.Empty;
        }
        
        public override bool Equals(object obj) => Equals(obj as EmvConfigurationFilesConfig);

        /// <summary>
        /// String == compares ordinally, so two names that differ only in letter case are unequal.
        /// </summary>
        public bool Equals(EmvConfigurationFilesConfig other) =>
            other != null &&
            ContactlessZeroCvmLimit == other.ContactlessZeroCvmLimit;

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = -1877858298;
                hashCode = hashCode * -1521134295 + ContactlessZeroCvmLimit.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(EmvConfigurationFilesConfig left, EmvConfigurationFilesConfig right) => EqualityComparer<EmvConfigurationFilesConfig>.Default.Equals(left, right);

        public static bool operator !=(EmvConfigurationFilesConfig left, EmvConfigurationFilesConfig right) => !(left == right);
    }
}
