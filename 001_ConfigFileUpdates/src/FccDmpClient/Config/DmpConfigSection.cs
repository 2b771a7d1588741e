using System;
using System.Configuration;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace FccDmpClient.Config
{
    /// <summary>
    /// Reads DMP settings either as a section inside a larger config or as the root element of a
    /// stand-alone file. It then resolves the service paths against baseUrl.
    /// </summary>
    internal class DmpConfigSection : ConfigurationSection
    {
        private const string AttributeName_DmpBaseUrl = "baseUrl";
        private const string AttributeName_ActivationUrl = "activationUrl";
        private const string AttributeName_FccDmpServiceUrl = "fccServiceUrl";
        private const string AttributeName_AmaServiceUrl = "amaServiceUrl";
        private const string AttributeName_PasswordLifetimeDays = "passwordLifetime";

        protected override object GetRuntimeObject()
        {
            var baseUri = new Uri(DmpBaseUrl);
            var pwlifedays = this.PasswordLifetimeDays;
            // Zero or negative lifetimes are raised to one day, so the result is never below 24
            // hours. For example, 0 days gives 24 hours and 7 days gives 168.
            if (pwlifedays < 1) pwlifedays = 1;
            return new DmpConfigSettings()
            {
                ActivationUrl = new Uri(baseUri, ActivationUrl),
                FccDmpServiceUrl = new Uri(baseUri, FccDmpServiceUrl),
                AmaServiceUrl = new Uri(baseUri, AmaServiceUrl),
                PasswordLifetimeHours = pwlifedays * 24
            };
        }

        /// <summary>
        /// Instantiates a <see cref="DmpConfigSection"/> and populates it by reading the given config source.
        /// </summary>
        /// <param name="rdr">The <see cref="XmlReader"/> to read.</param>
        /// <returns>The populated section settings.</returns>
        public static DmpConfigSettings GetSectionFrom(XmlReader rdr)
        {
            var section = new DmpConfigSection();
            // DeserializeSection expects the reader to be just before or on the root start
            // element.
            section.DeserializeSection(rdr);
            return (DmpConfigSettings)section.GetRuntimeObject();
        }

        [ConfigurationProperty(AttributeName_DmpBaseUrl, DefaultValue = "http://localhost/")]
        public string DmpBaseUrl
        {
            get
            {
                return (string)this[AttributeName_DmpBaseUrl];
            }
        }

        [ConfigurationProperty(AttributeName_ActivationUrl, DefaultValue = "/AuthorizationServer/auth/activationkeys/")]
        public string ActivationUrl
        {
            get
            {
                return (string)this[AttributeName_ActivationUrl];
            }
        }

        [ConfigurationProperty(AttributeName_FccDmpServiceUrl, DefaultValue = "/dmpservice/api/fcc/")]
        public string FccDmpServiceUrl
        {
            get
            {
                return (string)this[AttributeName_FccDmpServiceUrl];
            }
        }

        [ConfigurationProperty(AttributeName_AmaServiceUrl, DefaultValue = "/AssetManagement/api/v1/")]
        public string AmaServiceUrl
        {
            get
            {
                return (string)this[AttributeName_AmaServiceUrl];
            }
        }

        [ConfigurationProperty(AttributeName_PasswordLifetimeDays, DefaultValue = 1)]
        public int PasswordLifetimeDays
        {
            get
            {
                return (int)this[AttributeName_PasswordLifetimeDays];
            }
        }

        /// <summary>
        /// Handle the situation where this section is actually implemented as a root element
        /// in a stand-alone "dmp.config" file.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
        {
            // Returning true marks the attribute as handled, so unknown attributes are ignored
            // instead of raising a configuration error.
            return true;
        }

        /// <summary>
        /// Handle the situation where this section is actually implemented as a root element
        /// in a stand-alone "dmp.config" file.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
        {
            // Returning true skips unknown child elements instead of raising a configuration
            // error.
            return true;
        }
    }

    /// <summary>
    /// Represents settings from a DMP config section or settings file.
    /// Encapsulates URLs as Uri.
    /// </summary>
    internal class DmpConfigSettings
    {
        public Uri ActivationUrl;
        public Uri FccDmpServiceUrl;
        public Uri AmaServiceUrl;

        /// <summary>
        /// When built by GetRuntimeObject, this is always a whole multiple of 24 and at least 24.
        /// </summary>
        public int PasswordLifetimeHours;
    }
}
