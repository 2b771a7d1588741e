using System;
using System.Collections.Generic;

namespace WelsaLor
{
	/// <summary>
	/// The DCC BIN ranges read from the BIN range file. Each line holds a low and a high BIN
	/// (separated by a comma, dash, tab or space) or a single BIN; getBin tells whether a 6-digit
	/// BIN falls in one of them. Null or empty data gives no ranges.
	/// </summary>
	public class DCCBinRange
	{
		private readonly List<KeyValuePair<string, string>> _ranges = new List<KeyValuePair<string, string>>();

		public DateTime CreateDateTime { get; } = DateTime.Now;

		public DCCBinRange(string bins)
		{
			if (string.IsNullOrEmpty(bins))
				return;
			foreach (var line in bins.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var parts = line.Split(new[] { ',', '-', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					continue;
				// A shorter BIN stands for every BIN it begins: "41" runs from 410000 to 419999.
				string low = parts[0].PadRight(6, '0').Substring(0, 6);
				string high = parts[parts.Length > 1 ? 1 : 0].PadRight(6, '9').Substring(0, 6);
				_ranges.Add(new KeyValuePair<string, string>(low, high));
			}
		}

		public bool getBin(string bin)
		{
			foreach (var range in _ranges)
			{
				if (string.CompareOrdinal(bin, range.Key) >= 0 && string.CompareOrdinal(bin, range.Value) <= 0)
					return true;
			}
			return false;
		}
	}
}
