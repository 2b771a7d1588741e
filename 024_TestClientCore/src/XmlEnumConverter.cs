/*
 * Converts enum values to and from the names XmlSerializer would write, using a Bijection built
 * once per converter from the enum's public static fields. ConvertTo looks values up forward and
 * ConvertFrom looks them up backward. Any other input throws NotSupportedException, and values
 * missing from the map throw on lookup. Standard values are the mapped enum values and are not
 * exclusive, so the grid also allows free text.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace TestClientCore {
    /// <summary>
    /// Returns Xml codes in place of enums by default
    /// </summary>
    class XmlEnumConverter : EnumConverter
    {
        private Bijection<object,string> _map;

        public XmlEnumConverter(Type type) : base(type)
        {
            _map = GetXmlMap(TypeDescriptor.GetReflectionType(type));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof (string) && value != null)
            {
                // value is typed object, so this uses the forward indexer from enum value to XML
                // name.
                return _map[value];
            }
            throw new NotSupportedException();
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // A string argument picks the more specific string indexer, so this looks up
                // backward from XML name to enum value.
                return _map[value as string];
            }
            throw new NotSupportedException();
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(_map.ForwardValues.ToArray());
        }

        /// <summary>
        /// Given an enumerable type, returns the bijection of it to Xml code strings.
        /// </summary>
        static private Bijection<object,string> GetXmlMap(Type t)
        {
            FieldInfo[] fields = t.GetFields(BindingFlags.Static | BindingFlags.Public);
            Bijection<object, string> map = new Bijection<object, string>(fields.Length);

            foreach (FieldInfo fi in fields)
            {
                object value = fi.GetValue(null);
                string elt;

                // An XmlIgnore field with a nonzero value is left out entirely, while a
                // zero-valued one is mapped to the empty string.
                if (fi.IsDefined(typeof (XmlIgnoreAttribute), true))
                {
                    if (Convert.ToInt64(value) != 0)
                    {
                        continue;
                    }
                    else
                    {
                        elt = "";
                    }
                }
                else
                {
                    // A non-null XmlEnumAttribute name wins; otherwise the C# field name is used.
                    XmlEnumAttribute xea = fi.GetCustomAttributes(typeof(XmlEnumAttribute), true).Cast<XmlEnumAttribute>().
                        FirstOrDefault();
                    
                    if (xea != null && xea.Name != null)
                    {
                        elt = xea.Name;
                    }
                    else
                    {
                        elt = fi.Name;
                    }
                }
                // Two fields with the same value, or with the same resulting name, make Add throw,
                // so the constructor fails.
                map.Add(value, elt);
            }
            return map;
        }
    }

}
