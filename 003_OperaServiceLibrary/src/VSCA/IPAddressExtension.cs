/*
 * Returns the fourth byte of an address's byte array as a decimal string.
 */
using System.Net;

namespace OperaServiceLibrary.VSCA
{
    internal static class IPAddressExtension
    {
        public static string LastOctet(this IPAddress address)
        {
            return System.Convert.ToString(address.GetAddressBytes()[3]);
        }
    }
}
