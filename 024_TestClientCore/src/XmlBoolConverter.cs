/*
 * Boolean converter that uses the XML Schema spellings: it writes "true" or "false" and parses
 * "true", "false", "1" or "0".
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;

namespace TestClientCore {
    /// <summary>
    /// TypeConverter appropriate for Xml booleans.
    /// </summary>
    class XmlBoolConverter : BooleanConverter
    {
        /// <summary>
        /// One shared instance, returned by XmlTypeDescriptorFilter for every bool property.
        /// </summary>
        public static readonly XmlBoolConverter Instance = new XmlBoolConverter();

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Strings outside the XML forms, such as "yes", make XmlConvert throw a
                // FormatException rather than reaching the base converter.
                return XmlConvert.ToBoolean((string)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
                                         Type destinationType)
        {
            if (destinationType == typeof (string) && value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
