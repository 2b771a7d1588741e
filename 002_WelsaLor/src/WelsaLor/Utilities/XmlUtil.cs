using System;
using System.Reflection;
using System.Xml.Serialization;

namespace WelsaLor.Utilities
{
    public static class XmlUtil
    {
        /// <summary>
        /// Maps each member of an enum to the name XmlSerializer writes for it: its XmlEnum name,
        /// else the member name.
        /// </summary>
        public static Bijection<T, string> GetXmlMap<T>() where T : struct
        {
            var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);
            var map = new Bijection<T, string>(fields.Length);
            foreach (FieldInfo field in fields)
            {
                var attr = (XmlEnumAttribute)Attribute.GetCustomAttribute(field, typeof(XmlEnumAttribute));
                map.Add((T)field.GetValue(null), attr != null && attr.Name != null ? attr.Name : field.Name);
            }
            return map;
        }
    }
}
