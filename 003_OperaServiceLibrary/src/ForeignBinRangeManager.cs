using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	/// <summary>
	/// Keeps the list of foreign BIN ranges: a local file, refreshed from url when it is older than
	/// checkTime, once at Start and then every day at timeOffset (time of day). Each line of the
	/// file holds one range as "low high" (or "low,high" / "low-high") BIN prefixes of the same
	/// length, or a single prefix; other lines are skipped.
	/// </summary>
	internal class ForeignBinRangeManager
	{
		public Logger logger;
		public string url;
		public string file;
		public TimeSpan checkTime;
		public TimeSpan timeOffset;

		private readonly object _lock = new object();
		private List<KeyValuePair<string, string>> _ranges = new List<KeyValuePair<string, string>>();
		private Timer _timer;

		public void Start()
		{
			Update();
			var now = DateTime.Now;
			var next = now.Date + timeOffset;
			if (next <= now)
			{
				next = next.AddDays(1);
			}
			_timer = new Timer(_ => Update(), null, next - now, TimeSpan.FromDays(1));
		}

		/// <summary>
		/// Downloads the file when it is missing or too old and a url is set, then loads it. A
		/// failed download keeps the file there is; every failure is logged, never thrown.
		/// </summary>
		public void Update()
		{
			lock (_lock)
			{
				try
				{
					var fi = new FileInfo(file);
					if (!string.IsNullOrEmpty(url) && (!fi.Exists || DateTime.Now - fi.LastWriteTime > checkTime))
					{
						try
						{
							logger?.LogMessage(MsrLogLevel.Info, "Fetching foreign BIN ranges from {0}", url);
							Directory.CreateDirectory(fi.DirectoryName);
							using (var client = new WebClient())
							{
								client.DownloadFile(url, file + ".tmp");
							}
							File.Copy(file + ".tmp", file, true);
							File.Delete(file + ".tmp");
						}
						catch (Exception ex)
						{
							logger?.LogMessage(MsrLogLevel.Error, "Unable to retrieve foreign BIN ranges: {0}", ex.Message);
						}
					}
					if (File.Exists(file))
					{
						_ranges = Parse(File.ReadAllLines(file));
						logger?.LogMessage(MsrLogLevel.Info, "{0} foreign BIN ranges loaded from {1}", _ranges.Count, file);
					}
				}
				catch (Exception ex)
				{
					logger?.LogMessage(MsrLogLevel.Error, "Unable to load foreign BIN ranges: {0}", ex.Message);
				}
			}
		}

		private static List<KeyValuePair<string, string>> Parse(string[] lines)
		{
			var ranges = new List<KeyValuePair<string, string>>();
			foreach (var line in lines)
			{
				var parts = line.Split(new[] { ' ', '\t', ',', '-', ';' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0 || !IsDigits(parts[0]))
				{
					continue;
				}
				var high = parts.Length > 1 && IsDigits(parts[1]) && parts[1].Length == parts[0].Length ? parts[1] : parts[0];
				ranges.Add(new KeyValuePair<string, string>(parts[0], high));
			}
			return ranges;
		}

		private static bool IsDigits(string s)
		{
			foreach (var c in s)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}
			return s.Length > 0;
		}

		/// <summary>
		/// True when the leading digits of the card number fall in one of the ranges.
		/// </summary>
		public bool isForeignCard(string cardNo)
		{
			if (string.IsNullOrEmpty(cardNo))
			{
				return false;
			}
			var ranges = _ranges;
			foreach (var range in ranges)
			{
				if (cardNo.Length < range.Key.Length)
				{
					continue;
				}
				var bin = cardNo.Substring(0, range.Key.Length);
				if (string.CompareOrdinal(bin, range.Key) >= 0 && string.CompareOrdinal(bin, range.Value) <= 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
