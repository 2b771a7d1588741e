/*
 * Reads typed configuration values from an MsrLibKernelImpl, looking them up by Atom or by setting
 * name through its GetSetting overloads. Static helpers take the kernel explicitly, and an
 * instance wraps one kernel and forwards to them. For the enum, int and bool readers, a null value
 * or an empty string counts as undefined and yields null; the overloads with a default use that
 * default only in that case. Defined values that cannot be converted raise
 * InvalidOperationException naming the setting, with the conversion error as the inner exception.
 */
using System;

namespace MsrLib
{
    internal class MsrLibConfig
    {
        /// <summary>
        /// Kernel whose settings every instance method reads; it is set once and is never null.
        /// </summary>
        private readonly MsrLibKernelImpl p;

        public MsrLibConfig(MsrLibKernelImpl p)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }

            this.p = p;
        }

        /// <summary>
        /// True when the setting is neither null nor an empty string; a whitespace-only string
        /// still counts as defined.
        /// </summary>
        public static bool IsSettingDefined(MsrLibKernelImpl p, Atom settingAtom)
        {
            return IsValueDefined(p.GetSetting(settingAtom));
        }

        private static bool IsValueDefined(Object o)
        {
            if (o == null)
            {
                return false;
            }

            // Only strings are checked for emptiness; any other object, even zero or false, is
            // defined.
            if (o is String && ((String) o).Length == 0)
            {
                return false;
            }

            return true;
        }

        public static T? GetEnumSetting<T>(MsrLibKernelImpl p, Atom settingAtom) where T : struct
        {
            Object value = null;

            try
            {
                value = p.GetSetting(settingAtom);

                // A value already of type T is returned as is. Anything else goes through ToString
                // and a case-insensitive Enum.Parse, so "red" matches a member named Red, and a
                // numeric string such as "2" gives the value 2.
                return IsValueDefined(value) ?
                    (value is T ? (T?) value : (T?) Enum.Parse(typeof (T), value.ToString(), true)) :
                    null;
            }
            catch (Exception ex)
            {
                // Wraps lookup and parse failures alike; value is still null in the message if
                // GetSetting itself threw.
                throw new InvalidOperationException(
                    String.Format("Error parsing configuration setting {0} = {1}",
                                  p.AtomTable.GetAtomName(settingAtom), value), ex);
            }
        }

        public static T GetEnumSetting<T>(MsrLibKernelImpl p, Atom settingAtom, T defaultValue) where T : struct
        {
            // The default applies only to an undefined setting; an unparsable value still throws.
            return GetEnumSetting<T>(p, settingAtom) ?? defaultValue;
        }

        public static int? GetIntSetting(MsrLibKernelImpl p, Atom settingAtom)
        {
            try
            {
                Object value = p.GetSetting(settingAtom);

                // Convert.ToInt32 parses strings with the current culture and rounds floating
                // values, so "42" gives 42, while "abc" or a value outside the Int32 range throws
                // and is wrapped below.
                return IsValueDefined(value) ? (int?) Convert.ToInt32(value) : null;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    String.Format("Error parsing configuration setting '{0}'", p.AtomTable.GetAtomName(settingAtom)), ex);
            }
        }

        public static int GetIntSetting(MsrLibKernelImpl p, Atom settingAtom, int defaultValue)
        {
            return GetIntSetting(p, settingAtom) ?? defaultValue;
        }

        /// <summary>
        /// Strings equal to "True" or "False" in any case are matched first. Everything else goes
        /// to Convert.ToBoolean, which treats any nonzero number as true and throws for other
        /// strings such as "yes".
        /// </summary>
        public static bool? ParseAsBool(Object value)
        {
            Object o = value;

            if (!IsValueDefined(o))
            {
                return null;
            }

            if (o is bool)
            {
                return (bool) o;
            }

            if (o is String)
            {
                if (((String) o).Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (((String) o).Equals(Boolean.FalseString, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return Convert.ToBoolean(o);
        }

        /// <summary>
        /// Works like the Atom overload below, except that the lookup and the error message use the
        /// plain setting name.
        /// </summary>
        public static bool? GetBoolSetting(MsrLibKernelImpl p, String settingName)
        {
            try
            {
                return ParseAsBool(p.GetSetting(settingName));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    String.Format("Error parsing configuration setting '{0}'", settingName), ex);
            }
        }

        public static bool? GetBoolSetting(MsrLibKernelImpl p, Atom settingAtom)
        {
            try
            {
                return ParseAsBool(p.GetSetting(settingAtom));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    String.Format("Error parsing configuration setting '{0}'", p.AtomTable.GetAtomName(settingAtom)), ex);
            }
        }

        public static bool GetBoolSetting(MsrLibKernelImpl p, String settingName, bool defaultValue)
        {
            return GetBoolSetting(p, settingName) ?? defaultValue;
        }

        public static bool GetBoolSetting(MsrLibKernelImpl p, Atom settingAtom, bool defaultValue)
        {
            return GetBoolSetting(p, settingAtom) ?? defaultValue;
        }

        public static String GetStringSetting(MsrLibKernelImpl p, String settingName)
        {
            Object value = p.GetSetting(settingName);

            // Unlike the other readers, an empty string is returned as is, so the default
            // overloads replace only a null value.
            return value == null ? null : Convert.ToString(value);
        }

        public static String GetStringSetting(MsrLibKernelImpl p, String settingName, String defaultValue)
        {
            return GetStringSetting(p, settingName) ?? defaultValue;
        }

        public static String GetStringSetting(MsrLibKernelImpl p, Atom settingAtom)
        {
            Object value = p.GetSetting(settingAtom);

            return value == null ? null : Convert.ToString(value);
        }

        public static String GetStringSetting(MsrLibKernelImpl p, Atom settingAtom, String defaultValue)
        {
            return GetStringSetting(p, settingAtom) ?? defaultValue;
        }

        /// <summary>
        /// The instance overloads below forward to the static ones with the kernel held in p.
        /// </summary>
        public T? GetEnumSetting<T>(Atom settingAtom) where T : struct
        {
            return GetEnumSetting<T>(p, settingAtom);
        }

        public T GetEnumSetting<T>(Atom settingAtom, T defaultValue) where T : struct
        {
            return GetEnumSetting<T>(p, settingAtom, defaultValue);
        }

        public int GetIntSetting(Atom settingAtom, int defaultValue)
        {
            return GetIntSetting(p, settingAtom, defaultValue);
        }

        public int? GetIntSetting(Atom settingAtom)
        {
            return GetIntSetting(p, settingAtom);
        }

        public bool? GetBoolSetting(Atom settingAtom)
        {
            return GetBoolSetting(p, settingAtom);
        }

        public bool GetBoolSetting(Atom settingAtom, bool defaultValue)
        {
            return GetBoolSetting(p, settingAtom, defaultValue);
        }

        public String GetStringSetting(Atom settingAtom)
        {
            return GetStringSetting(p, settingAtom);
        }

        public String GetStringSetting(Atom settingAtom, String defaultValue)
        {
            return GetStringSetting(p, settingAtom, defaultValue);
        }
    }
}
