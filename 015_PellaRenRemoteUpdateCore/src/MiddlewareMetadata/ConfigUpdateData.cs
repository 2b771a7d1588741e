/*
 * Holds one config update's rule, three AMA URLs and default content bytes. The parameterless
 * constructor gives an Allow rule and null for everything else.
 */
using ConfigFileUpdates.CA;
using System.Collections.Generic;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public sealed class ConfigUpdateData
    {
        public ConfigUpdateData()
        {
            UpdateRule = ConfigUpdateRule.Allow;
            AmaBaseUrl = null;
            AmaProxyUrl = null;
            AmaActivationUrl = null;
            DefaultContent = null;
        }

        public ConfigUpdateData(ConfigUpdateRule updateRule, string amaBaseUrl, string amaProxyUrl, string amaActivationUrl, IReadOnlyList<byte> defaultContent)
        {
            UpdateRule = updateRule;
            AmaBaseUrl = amaBaseUrl;
            AmaProxyUrl = amaProxyUrl;
            AmaActivationUrl = amaActivationUrl;
            DefaultContent = defaultContent;
        }

        public ConfigUpdateRule UpdateRule { get; }

        public string AmaBaseUrl { get; }

        public string AmaProxyUrl { get; }

        /// <summary>
        /// The only property that can be changed after construction.
        /// </summary>
        public string AmaActivationUrl { get; set; }

        public IReadOnlyList<byte> DefaultContent { get; }
    }
}
