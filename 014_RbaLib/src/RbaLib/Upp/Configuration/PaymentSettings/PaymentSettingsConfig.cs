/*
 * Groups the payment options: cashback rules, EMV file names and a fallback currency exponent.
 * Each is filled with a default when it is missing, so a new instance never holds a null section.
 * Equality compares the nested configs through their own value-based Equals.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace RbaLib.Upp.Configuration.PaymentSettings
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class PaymentSettingsConfig : IEquatable<PaymentSettingsConfig>
    {
        /// <summary>
        /// This is a public field rather than a get-only property, so it can be reassigned after
        /// construction; only its starting value is guaranteed non-null by the constructor.
        /// </summary>
        [JsonProperty]
        public CashbackSettingsConfig CashbackSettings;

        [JsonProperty]
        public EmvConfigurationFilesConfig EmvConfigurationFiles;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("The currency exponent to use when none is obtainable from an EMV transaction")]
        [DefaultValue(2)]
        public int DefaultCurrencyExponent { get; } = 2;
        
        public PaymentSettingsConfig(int? defaultCurrencyExponent, CashbackSettingsConfig cashbackSettings, EmvConfigurationFilesConfig emvConfigurationFiles)
        {
            // new PaymentSettingsConfig(null, null, null) gives an exponent of 2, a
            // CashbackSettingsConfig with every default, and an EmvConfigurationFilesConfig whose
            // file name is empty.
            DefaultCurrencyExponent = defaultCurrencyExponent ?? 2;
            CashbackSettings = cashbackSettings ?? new CashbackSettingsConfig(null, null, null, null, null, null);
            EmvConfigurationFiles = emvConfigurationFiles ?? new EmvConfigurationFilesConfig(null);
        }
        
        public override bool Equals(object obj) => Equals(obj as PaymentSettingsConfig);

        /// <summary>
        /// The overloaded == compares the two cashback configs by value and handles null on either
        /// side, and EqualityComparer does the same for the EMV files.
        /// </summary>
        public bool Equals(PaymentSettingsConfig other) =>
            other != null &&
            DefaultCurrencyExponent == other.DefaultCurrencyExponent &&
            CashbackSettings == other.CashbackSettings &&
            EqualityComparer<EmvConfigurationFilesConfig>.Default.Equals(EmvConfigurationFiles, other.EmvConfigurationFiles);

        public override int GetHashCode()
        {
            unchecked
            {
                // EmvConfigurationFiles is not mixed into the hash, so instances that differ only
                // there collide and are told apart by Equals.
                var hashCode = -1877858298;
                hashCode = hashCode * -1521134295 + DefaultCurrencyExponent.GetHashCode();
                hashCode = hashCode * -1521134295 + CashbackSettings.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(PaymentSettingsConfig left, PaymentSettingsConfig right) => EqualityComparer<PaymentSettingsConfig>.Default.Equals(left, right);

        public static bool operator !=(PaymentSettingsConfig left, PaymentSettingsConfig right) => !(left == right);
    }
}
