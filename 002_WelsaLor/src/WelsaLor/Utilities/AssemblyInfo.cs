using System;
using System.Reflection;

namespace WelsaLor.Utilities
{
    public class AssemblyInfo
    {
        public static Version Version
        {
            get
            {
                return Assembly.GetCallingAssembly().GetName().Version;
            }
        }

        public static string ProductName
        {
            get
            {
                object[] attrs = Assembly.GetCallingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false); ;
                if (attrs != null && attrs.Length > 0)
                    return ((AssemblyProductAttribute)attrs[0]).Product;

                return "";
            }
        }

    }
}
