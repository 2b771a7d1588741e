/*
 * Holds one manual-entry rule for a card type: whether the CVV and the expiration date must be
 * keyed. It is an immutable value that Newtonsoft reads from and writes to JSON. Only the three
 * properties marked JsonProperty are serialized, and Equals and GetHashCode compare exactly those
 * three, so two instances built from identical JSON compare equal.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RbaLib.Upp.Configuration.ManualEntry
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class DynamicManualEntryConfig : IEquatable<DynamicManualEntryConfig>
    {
        [JsonProperty]
        public string CardType { get; }

        [JsonProperty]
        public bool CvvRequired { get; }

        [JsonProperty]
        public bool ExpirationDateRequired { get; }

        public DynamicManualEntryConfig(string cardType, bool cvvRequired, bool expirationDateRequired)
        {
            // A null card type is stored as empty, so Equals and GetHashCode never meet null here,
            // and a missing cardType in JSON yields an instance equal to one given an explicit
            // empty string.
            CardType = cardType ?? string.Empty;
            CvvRequired = cvvRequired;
            ExpirationDateRequired = expirationDateRequired;
        }

        public override bool Equals(object obj) => Equals(obj as DynamicManualEntryConfig);

        /// <summary>
        /// The other != null test goes through the overloaded operator, whose EqualityComparer null
        /// checks come before any call to Equals, so it does not recurse.
        /// </summary>
        public bool Equals(DynamicManualEntryConfig other) =>
            other != null &&
            CardType == other.CardType &&
            CvvRequired == other.CvvRequired &&
            ExpirationDateRequired == other.ExpirationDateRequired;

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 285371851;
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CardType);
                hashCode = hashCode * -1521134295 + CvvRequired.GetHashCode();
                hashCode = hashCode * -1521134295 + ExpirationDateRequired.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(DynamicManualEntryConfig left, DynamicManualEntryConfig right) =>
            EqualityComparer<DynamicManualEntryConfig>.Default.Equals(left, right);

        public static bool operator !=(DynamicManualEntryConfig left, DynamicManualEntryConfig right) => !(left == right);
    }
}
