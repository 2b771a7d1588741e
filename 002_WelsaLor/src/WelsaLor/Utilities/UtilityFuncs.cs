using System;

namespace WelsaLor.Utilities
{
    public static class UtilityFuncs
    {
        /// <summary>
        /// The MMYY expiry of a month and a two- or four-digit year ("7", "2027" gives "0727");
        /// null when either is missing.
        /// </summary>
        public static string MakeExpiryDate(string year, string month)
        {
            if (string.IsNullOrEmpty(year) || string.IsNullOrEmpty(month))
                return null;
            string yy = year.Length > 2 ? year.Substring(year.Length - 2) : year.PadLeft(2, '0');
            return month.PadLeft(2, '0') + yy;
        }

        /// <summary>
        /// What a round-up adds to the amount to reach the next multiple of roundTo (23.60 to
        /// 1.00 gives 0.40); 0 for an amount already on a multiple, or a roundTo of 0 or less.
        /// </summary>
        public static decimal RoundUpCalculation(decimal roundTo, decimal amount)
        {
            if (roundTo <= 0)
                return 0.00m;
            return Math.Ceiling(amount / roundTo) * roundTo - amount;
        }

        /// <summary>
        /// The MAC address of the first network interface that is up and not loopback, as hex
        /// digits, joined by '-' when formatted is set (00-1A-2B-3C-4D-5E); empty when there is none.
        /// </summary>
        public static string GetMacAddress(bool formatted)
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length == 0)
                    continue;
                return formatted ? BitConverter.ToString(bytes) : BitConverter.ToString(bytes).Replace("-", "");
            }
            return string.Empty;
        }

        /// <summary>
        /// The first IPv4 address of this host, as text; empty when it has none.
        /// </summary>
        public static string GetHostIpAddress()
        {
            foreach (var address in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
            {
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return address.ToString();
            }
            return string.Empty;
        }
    }
}
