using System;
using System.Globalization;

namespace ZENLEVIO.DorneMex.Common
{
    /// <summary>
    /// Conversions of database values in which null and DBNull give null (or the default given).
    /// </summary>
    public static class NullableConvert
    {
        public static bool IsNullValue(object o)
        {
            return o == null || o is DBNull;
        }

        public static string String(object o)
        {
            return IsNullValue(o) ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static T CastRef<T>(object o) where T : class
        {
            return IsNullValue(o) ? null : (T)o;
        }

        public static DateTime? DateTime(object o, DateTimeKind kind)
        {
            if (IsNullValue(o))
                return null;
            System.DateTime dt = o is string s
                ? System.DateTime.Parse(s, CultureInfo.InvariantCulture, kind == DateTimeKind.Utc
                    ? DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                    : DateTimeStyles.None)
                : Convert.ToDateTime(o, CultureInfo.InvariantCulture);
            return System.DateTime.SpecifyKind(dt, kind);
        }

        public static DateTime? ToDateTime(object o, DateTimeKind kind)
        {
            return DateTime(o, kind);
        }

        public static long ToInt64(object o, long def)
        {
            return ToInt64(o) ?? def;
        }

        public static long? ToInt64(object o)
        {
            return IsNullValue(o) ? (long?)null : Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }

        public static bool ToBoolean(object o, bool def)
        {
            return ToBoolean(o) ?? def;
        }

        public static bool? ToBoolean(object o)
        {
            return IsNullValue(o) ? (bool?)null : Convert.ToBoolean(o, CultureInfo.InvariantCulture);
        }

        public static decimal ToDecimal(object o, decimal def)
        {
            return ToDecimal(o) ?? def;
        }

        public static decimal? ToDecimal(object o)
        {
            return IsNullValue(o) ? (decimal?)null : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        }
    }
}
