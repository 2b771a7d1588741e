using System;
using System.ComponentModel;
using System.Reflection;

namespace MsrLib.Util
{
    /// <summary>Reads the <see cref="DescriptionAttribute"/> of an enum value.</summary>
    internal static class DescriptionUtilities
    {
        /// <summary>
        /// Gives the description of <paramref name="value"/>; false when the value is not a named
        /// member or the member has no description.
        /// </summary>
        public static bool TryGetDescription(Enum value, out string description)
        {
            description = null;
            if (value == null)
                return false;

            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
                return false;

            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            if (attribute == null)
                return false;

            description = attribute.Description;
            return true;
        }
    }
}
