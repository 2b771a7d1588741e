/*
 * Describes when cashback is allowed, with two flags for contactless and swipe cards and four AID
 * lists split by with or without purchase and by domestic or international. Every setting defaults
 * to permissive, with both flags true and each list a single "*" entry, both in the initializers
 * and when the constructor gets null, so a partial JSON object still yields a complete instance.
 * Equality compares the flags by value and the lists element by element, in order.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace RbaLib.Upp.Configuration.PaymentSettings
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class CashbackSettingsConfig : IEquatable<CashbackSettingsConfig>
    {
        /// <summary> Enables cashback to be used with a contactless card. </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("Enables cashback to be used with a contactless card")]
        [DefaultValue(true)]
        public bool EnableContactlessCashback { get; } = true;

        /// <summary> Enables cashback to be used with a swipe card. </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("Enables cashback to be used with a swipe card")]
        [DefaultValue(true)]
        public bool EnableSwipeCashback { get; } = true;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("CashbackWithPurchaseDomesticAids")]
        public string[] CashbackWithPurchaseDomesticAids { get; } = new[] { "*" };

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("CashbackWithPurchaseInternationalAids")]
        public string[] CashbackWithPurchaseInternationalAids { get; } = new[] { "*" };

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("CashbackWithoutPurchaseDomesticAids")]
        public string[] CashbackWithoutPurchaseDomesticAids { get; } = new[] { "*" };

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [Description("CashbackWithoutPurchaseInternationalAids")]
        public string[] CashbackWithoutPurchaseInternationalAids { get; } = new[] { "*" };


        /// <summary>
        /// Each nullable argument stands for an absent JSON value: a null flag becomes true and a
        /// null list becomes ["*"]. So new CashbackSettingsConfig(null, null, null, null, null,
        /// null) enables cashback for both card kinds, with every list holding "*". An empty array
        /// passed in is kept as empty and is not replaced.
        /// </summary>
        public CashbackSettingsConfig(bool? enableContactlessCashback, bool? enableSwipeCashback, string[] cashbackWithPurchaseDomesticAids, string[] cashbackWithPurchaseInternationalAids, string[] cashbackWithoutPurchaseDomesticAids, string[] cashbackWithoutPurchaseInternationalAids)
        {
            EnableContactlessCashback = enableContactlessCashback ?? true;
            EnableSwipeCashback = enableSwipeCashback ?? true;
            CashbackWithPurchaseDomesticAids = cashbackWithPurchaseDomesticAids ?? new[] { "*" };
            CashbackWithPurchaseInternationalAids = cashbackWithPurchaseInternationalAids ?? new[] { "*" };
            CashbackWithoutPurchaseDomesticAids = cashbackWithoutPurchaseDomesticAids ?? new[] { "*" };
            CashbackWithoutPurchaseInternationalAids = cashbackWithoutPurchaseInternationalAids ?? new[] { "*" };
        }        

        public override bool Equals(object obj) => Equals(obj as CashbackSettingsConfig);

        /// <summary>
        /// Lists must match in length, content and order, so ["A","B"] against ["B","A"] is
        /// unequal. The constructor never leaves an array null, so SequenceEqual has a list on both
        /// sides.
        /// </summary>
        public bool Equals(CashbackSettingsConfig other) =>
            other != null &&
            EnableContactlessCashback == other.EnableContactlessCashback &&
            EnableSwipeCashback == other.EnableSwipeCashback &&
            CashbackWithPurchaseDomesticAids.SequenceEqual(other.CashbackWithPurchaseDomesticAids) &&
            CashbackWithPurchaseInternationalAids.SequenceEqual(other.CashbackWithPurchaseInternationalAids) &&
            CashbackWithoutPurchaseDomesticAids.SequenceEqual(other.CashbackWithoutPurchaseDomesticAids) &&
            CashbackWithoutPurchaseInternationalAids.SequenceEqual(other.CashbackWithoutPurchaseInternationalAids);

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap around on overflow instead of throwing when
            // the build enables overflow checking.
            unchecked
            {
                var hashCode = -1877858298;
                hashCode = hashCode * -1521134295 + EnableContactlessCashback.GetHashCode();
                hashCode = hashCode * -1521134295 + EnableSwipeCashback.GetHashCode();
                hashCode = hashCode * -1521134295 + CashbackWithPurchaseDomesticAids.GetHashCode();
                hashCode = hashCode * -1521134295 + CashbackWithPurchaseInternationalAids.GetHashCode();
                hashCode = hashCode * -1521134295 + CashbackWithoutPurchaseDomesticAids.GetHashCode();
                hashCode = hashCode * -1521134295 + CashbackWithoutPurchaseInternationalAids.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// EqualityComparer.Default checks for null before calling Equals, so two null operands are
        /// equal and a single null operand is unequal, with no NullReferenceException.
        /// </summary>
        public static bool operator ==(CashbackSettingsConfig left, CashbackSettingsConfig right) => EqualityComparer<CashbackSettingsConfig>.Default.Equals(left, right);

        public static bool operator !=(CashbackSettingsConfig left, CashbackSettingsConfig right) => !(left == right);
    }
}
