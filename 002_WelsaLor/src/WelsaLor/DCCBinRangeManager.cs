/*
 * Supplies DCC BIN range data from, in order, memory, a local file, a download and a ".bak" copy.
 * Cached text in _bins is reused until its data is older than binRangeFileAge days, 7 by default.
 * A missing or stale file triggers a download that is written to disk. Any failure falls back to
 * the backup, and with no backup to an empty range, which disables DCC.
 */
using WelsaLor.Util;
using MsrLib.Logging;
using System;
using System.IO;
using System.Net;

namespace WelsaLor
{
	internal static class DCCBinRangeManager
	{
		static object _lock = new object();
		static string _bins = string.Empty;

		internal static DCCBinRange GetBinRange(IMsrLogger logger)
		{
			bool f_lookForUpdatedBins = false;
			ConfigHelper configHelper = new ConfigHelper(new AppSettingsConfigProvider());
			string binFileName = configHelper.GetStringSetting("binRangeFile");

			if (binFileName != null)
				binFileName = Environment.ExpandEnvironmentVariables(binFileName);

			string URI = configHelper.GetStringSetting("binRangeURL");

			DCCBinRange bins;

			// Cached text is parsed outside the lock; only the refresh work below is serialized.
			if (!string.IsNullOrEmpty(_bins))
				bins = new DCCBinRange(_bins);
			else
				bins = null;

			lock (_lock)
			{
				// binRangeFile must be configured, since FileInfo rejects a null path and this
				// line is outside the try.
				FileInfo fi = new FileInfo(binFileName);
				if (bins != null)
				{
					// check age
					if (DateTime.Now.Subtract(bins.CreateDateTime) > TimeSpan.FromDays(configHelper.GetIntSetting("binRangeFileAge", 7)))
					{
						f_lookForUpdatedBins = true;
					}
					else
					{
						return bins;
					}
				}
				if (fi.Exists)
				{
					// check age
					if (DateTime.Now.Subtract(fi.CreationTime) > TimeSpan.FromDays(configHelper.GetIntSetting("binRangeFileAge", 7)))
					{
						f_lookForUpdatedBins = true;
					}
				}
				else
				{
					f_lookForUpdatedBins = true;
				}
				try
				{
					if (f_lookForUpdatedBins)
					{
						if (fi.Exists)
						{
							// The old file is kept as ".bak" so the catch block can fall back to
							// it if the download fails.
							File.Copy(fi.FullName, fi.FullName + ".bak", true);
						}
						logger.LogMessage(MsrLogLevel.Info, "Fetching DCC Data");
						WebRequest request = WebRequest.Create(URI);
						// Ten-second timeout for the download.
						request.Timeout = 10000;
						using (WebResponse response = request.GetResponse())
						using (Stream stream = response.GetResponseStream())
						using (StreamReader sr = new StreamReader(stream))
						{
							_bins = sr.ReadToEnd();
						}
						File.WriteAllText(binFileName, _bins);
						// Age is measured by creation time, which overwriting an existing file
						// does not change, so it is reset here explicitly.
						File.SetCreationTime(binFileName, DateTime.Now);
						logger.LogMessage(MsrLogLevel.Info, "Successfully Fetched DCC Data");
						bins = new DCCBinRange(_bins);
					}
					else
					{
						using (StreamReader sr = new StreamReader(fi.FullName))
						{
							_bins = sr.ReadToEnd();
							bins = new DCCBinRange(_bins);
						}
					}
				}
				catch (Exception ex)
				{
					logger.LogMessage(MsrLogLevel.Error, "Unable to retrieve DCC BIN ranges " + ex.Message);
					FileInfo backFi = new FileInfo(binFileName + ".bak");
					if (backFi.Exists)
					{
						using (StreamReader sr = new StreamReader(binFileName + ".bak"))
						{
							logger.LogMessage(MsrLogLevel.Error, "DCC BIN range fallback to backup file!");
							_bins = sr.ReadToEnd();
							bins = new DCCBinRange(_bins);
						}
					}
					else
					{
						logger.LogMessage(MsrLogLevel.Error, "DCC is disabled! - " + binFileName + " is not present.");
						_bins = string.Empty;
						// No file and no backup leaves an empty range and clears the cache, so the
						// next call tries again.
						bins = new DCCBinRange(null);
					}
				}
				return bins;
			}
		}
	}
}
