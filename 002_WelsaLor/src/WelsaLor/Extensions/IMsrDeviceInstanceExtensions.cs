/*
 * Derives a register number from a device's application serial number, returning it only when the
 * shortened value is made of digits alone.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using MsrLib;

using WelsaLor.Utilities;

namespace WelsaLor.Extensions
{
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This is an extension method; the instance has been previously null-checked at the call site.")]
    internal static class IMsrDeviceInstanceExtensions
    {
        internal static string GetDefaultRegisterNumber(this IMsrDeviceInstance self)
        {
            string register = self.Properties.AppSerialNumber;
            if (!string.IsNullOrEmpty(register))
            {
                register = StringUtil.LimitStringRight(register, 8);
                int registerAsNumber;
                // NumberStyles.None admits digits only, so a sign, space or separator fails; the
                // string is returned rather than the parsed int, so leading zeros survive, e.g.
                // "00012345" stays "00012345".
                if (int.TryParse(register, NumberStyles.None, CultureInfo.InvariantCulture, out registerAsNumber))
                {
                    return register;
                }
            }
            // An empty serial or a value with any non-digit gives null.
            return null;
        }
    }
}
