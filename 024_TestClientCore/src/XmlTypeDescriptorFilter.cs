using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace TestClientCore {
    /// <summary>
    /// Type descriptor filter, displaying properties as they would be in
    /// the xml file, overriding the TypeConverter appropriately.
    /// </summary>
    public class XmlTypeDescriptorFilter : TypeDescriptorFilter
    {
        /// <summary>
        /// Mutates Element names on the property grid depending on what the elment
        /// name would be if this PropertyDescriptor's containing object used
        /// XmlSerializer.
        /// </summary>
        public override string GetDisplayName(PropertyDescriptor pd)
        {
            string name = null;
            // When several of these attributes are present, the last one in the collection decides
            // the name.
            foreach (Attribute attr in pd.Attributes)
            {
                if (attr is XmlArrayAttribute)
                {
                    name = ((XmlArrayAttribute)attr).ElementName;
                }
                else if (attr is XmlElementAttribute)
                {
                    name = ((XmlElementAttribute)attr).ElementName;
                }
                else if (attr is XmlAttributeAttribute)
                {
                    name = ((XmlAttributeAttribute)attr).AttributeName;
                }
            }
            // An empty ElementName means the serializer uses the member name, so null is returned
            // to fall back to it.
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>
        /// Hides properties on the property grid according to the XmlIgnoreAttribute,
        /// and also hides properties with no setters (the XmlSerializer will fail trying
        /// to serialize the type).
        /// </summary>
        public override bool IsIgnored(PropertyDescriptor pd)
        {
            // Read-only properties are hidden as well, since the serializer cannot set them.
            if (pd.IsReadOnly)
            {
                return true;
            }
            foreach (Attribute attr in pd.Attributes)
            {
                if (attr is XmlIgnoreAttribute)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This version of TypeDescriptorFilter also mutates
        /// type conversion according to sensible assumptions about editability
        /// of Xml values.
        /// </summary>
        public override TypeConverter GetTypeConverter(PropertyDescriptor pd)
        {
            Type t = pd.PropertyType;

            if (t == typeof(bool))
            {
                return XmlBoolConverter.Instance;
            }

            // Only enum and bool types get a replacement; everything else keeps the default
            // lookup.
            if (t.IsEnum)
            {
                return GetXmlEnumConverter(pd.PropertyType);
            }

            return null;
        }

        static readonly Dictionary<Type, XmlEnumConverter> _enumConverterCache = new Dictionary<Type, XmlEnumConverter>();

        /// <summary>
        /// Gets or makes an XmlEnumConverter, and stashes it according to its enum type.
        /// By caching these we save GetXmlMap operations, which are expensive reflection calls.
        /// </summary>
        static private TypeConverter GetXmlEnumConverter(Type t)
        {
            // The Dictionary is not thread-safe, so both lookup and insertion happen under this
            // lock.
            lock (_enumConverterCache)
            {
                return _enumConverterCache.GetOrAdd(
                    t, 
                    _t => new XmlEnumConverter(_t)
                    );
            }
        }
    }
}
