/*
 * Checks whether a CAPK expiry date, given as YYYYMMDD, has been reached, comparing the two dates
 * as eight-digit integers.
 */
using System;
using System.Globalization;

namespace ZalroNo
{
	internal class PINPadBase
	{
		public static bool IsCapkExpired(string capkExpiryDate)
		{
			int dt;
			// A null date, a length other than 8 or non-numeric text all count as expired.
			if (capkExpiryDate == null || capkExpiryDate.Length != 8 || !int_TryParse(capkExpiryDate, out dt))
				return true;
			int dtToday = Convert.ToInt32(string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Now), CultureInfo.InvariantCulture);   // todays date as YYYYMMDD
			// An expiry equal to today counts as already expired.
			if (dt <= dtToday)
				return true;
			return false;
		}

		private static bool int_TryParse(string s, out int value)
		{
			return Int32.TryParse(s, out value);
		}
	}
}
