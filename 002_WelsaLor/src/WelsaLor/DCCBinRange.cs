using System;
using System.Collections.Generic;

namespace WelsaLor
{
	/// <summary>
	/// The DCC BIN ranges that DCCBinRangeManager loads as text: one range a line, "low-high" or
	/// "low,high" of six-digit BINs (both ends included), or a single BIN. Blank lines and lines
	/// starting with '#' are skipped. Null text gives no ranges, so no BIN is found.
	/// </summary>
	public class DCCBinRange
	{
		private readonly List<KeyValuePair<string, string>> _ranges = new List<KeyValuePair<string, string>>();

		public DateTime CreateDateTime { get; } = DateTime.Now;

		public DCCBinRange(string bins)
		{
			if (bins == null)
				return;

			foreach (string raw in bins.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;

				string[] ends = line.Split(new[] { '-', ',' }, 2);
				string low = ends[0].Trim();
				string high = ends.Length > 1 ? ends[1].Trim() : low;
				_ranges.Add(new KeyValuePair<string, string>(low, high));
			}
		}

		/// <summary>
		/// True when the six-digit BIN falls in one of the ranges.
		/// </summary>
		public bool getBin(string bin)
		{
			foreach (KeyValuePair<string, string> range in _ranges)
			{
				if (string.CompareOrdinal(bin, range.Key) >= 0 && string.CompareOrdinal(bin, range.Value) <= 0)
					return true;
			}
			return false;
		}
	}
}
