/*
 * Maps element names to an ElementScrubPolicy that records whether the element's content is
 * scrubbed and which of its attribute names are scrubbed. Both policy classes key their
 * dictionaries first by a fixed namespace constant, so every namespace argument is ignored and all
 * names share one bucket. The dictionaries are created lazily on the first add, and until then the
 * readers return null or false. GetOrAdd provides the create-if-missing step for each tier.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelsaLor.Utilities
{
    static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the stored value for key, or calls valueFactory once, stores its result under
        /// key and returns it.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> valueFactory)
        {
            TValue value;
            if (!dict.TryGetValue(key, out value))
            {
                dict[key] = value = valueFactory.Invoke(key);
            }
            return value;
        }
    }

    internal class ElementScrubPolicy
    {
        /// <summary>
        /// Set to true by ScrubPolicy.AddElement to mark the element's whole content for scrubbing.
        /// </summary>
        public bool ScrubContents = false;

        /// <summary>
        /// Keyed by the attributeNs constant, each entry holding a set of attribute names; stays
        /// null until the first AddAttribute.
        /// </summary>
        private Dictionary<string, HashSet<string>> ScrubAttributes = null;

        const string attributeNs = "";
        
        private Dictionary<string, HashSet<string>> EnsureScrubAttributes()
        {
            // CompareExchange stores the new dictionary only while the field is still null, and
            // the return reads the field, so callers get whichever instance was stored.
            if (ScrubAttributes == null)
                Interlocked.CompareExchange(ref ScrubAttributes, new Dictionary<string, HashSet<string>>(), null);

            return ScrubAttributes;
        }

        private HashSet<string> Tier2Factory(string ignored)
        {
            return new HashSet<string>();
        }

        /// <summary>
        /// The namespace parameter is discarded; only the attribute name decides the result.
        /// </summary>
        public bool IsAttributeScrubbed(string attributeNs, string attributeName)
        {
            return IsAttributeScrubbed(attributeName);
        }

        public bool IsAttributeScrubbed(string attributeName)
        {
            // ns is ignored

            if (ScrubAttributes == null)
            {
                // No attribute was ever added, so none is scrubbed.
                return false;
            }

            HashSet<string> asn;
            // Reads under the class constant, the same key AddAttribute writes under.
            if (!ScrubAttributes.TryGetValue(attributeNs, out asn))
                return false;

            return asn.Contains(attributeName);
        }

        public void AddAttribute(string attributeName)
        {
            // attributes ns is ignored

            var asn = EnsureScrubAttributes().GetOrAdd(attributeNs, Tier2Factory);

            asn.Add(attributeName);
        }
    }

    public class ScrubPolicy
    {
        const string elementNs = "";

        /// <summary>
        /// Namespace key, then element name, then that element's policy; null until the first
        /// AddElement or AddAttribute.
        /// </summary>
        private Dictionary<string, Dictionary<string, ElementScrubPolicy>> scrubPolicies = null;

        private Dictionary<string, Dictionary<string, ElementScrubPolicy>> EnsureScrubPolicies()
        {
            if (scrubPolicies == null)
                Interlocked.CompareExchange(ref scrubPolicies, new Dictionary<string, Dictionary<string, ElementScrubPolicy>>(), null);

            return scrubPolicies;
        }

        private Dictionary<string, ElementScrubPolicy> Tier2Factory(string unused)
        {
            return new Dictionary<string, ElementScrubPolicy>();
        }

        /// <summary>
        /// Creates both tiers and the element entry as needed, so AddElement("a") followed by
        /// AddAttribute("a", "id") yields one policy with ScrubContents true and "id" scrubbed.
        /// </summary>
        private ElementScrubPolicy EnsureElementScrubPolicy(string elementName)
        {
            var esn = EnsureScrubPolicies().GetOrAdd(elementNs, Tier2Factory);
            return esn.GetOrAdd(elementName, (_) => new ElementScrubPolicy());
        }

        internal ElementScrubPolicy GetEffectivePolicy(string elementNs, string elementName)
        {
            return GetEffectivePolicy(elementName);
        }

        /// <summary>
        /// Read-only: returns null when nothing was ever registered, leaving the dictionaries
        /// uncreated.
        /// </summary>
        internal ElementScrubPolicy GetEffectivePolicy(string elementName)
        {
            if (scrubPolicies == null)
                return null;

            Dictionary<string, ElementScrubPolicy> esn;
            if (!scrubPolicies.TryGetValue(elementNs, out esn))
                return null;


            ElementScrubPolicy es;
            // On a miss TryGetValue leaves es null, so an unregistered element name returns null.
            esn.TryGetValue(elementName, out es);
            return es;
        }

        public void AddElement(string elementName)
        {
            // no support for element ns's at the moment

            EnsureElementScrubPolicy(elementName).ScrubContents = true;
        }

        public void AddAttribute(string elementName, string attributeName)
        {
            // no support for element ns's ; we are ignoring it

            EnsureElementScrubPolicy(elementName).AddAttribute(attributeName);
        }
    }
}
