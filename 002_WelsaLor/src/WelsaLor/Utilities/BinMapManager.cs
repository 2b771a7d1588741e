/*
 * Keeps one process-wide card-prefix map, fetched as tab-separated text and cached in a local
 * file. Until a real map loads, a fixed-answer map reports card type "UNKNOWN" for every card.
 * Each GetBinMap call runs Update. Update keeps the loaded map while it is younger than the
 * configured binMapFileAge days. Otherwise it downloads the file when it is missing or too old,
 * backing up the previous copy, loads it through CsvReader, and falls back to the backup if any
 * step throws. GetCardBrand turns an entry's issuer name into a CardBrand value.
 */
using MsrLib.Enums;
using MsrLib.Logging;
using WelsaLor.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace WelsaLor.Utilities
{
    public static class BinMapManager
    {
        /// <summary>
        /// Download source used when the binMapURL setting is absent.
        /// </summary>
        private const string DEFAULT_binMapURL = "https://manager.payvendor.example/Map/BinMap2.txt";
        /// <summary>
        /// Local cache path used when binMapFile is absent; Update expands environment variables in
        /// it before use.
        /// </summary>
        private const string DEFAULT_binMapFile = @"%PROGRAMDATA%\PayVendor\Freeway Commerce Connect\BinMap.DAT";
        /// <summary>
        /// Maximum age in days for both the loaded map and the cached file when binMapFileAge is
        /// not configured.
        /// </summary>
        private const int DEFAULT_binRangeFileAge = 1;
        /// <summary>
        /// Only set by GetBinMap(IMsrLogger); while it is null, LogMessage writes nothing.
        /// </summary>
        private static IMsrLogger _logger;
        /// <summary>
        /// Fixed-answer map that ignores the card number and always returns the same entry.
        /// </summary>
        private class BinMapDummy : IBinMap
        {
            private readonly BinMapEntry _binMapEntry;
            private bool _realBinMapHasBrandCode;
            public bool UseBrandCode
            {
                get { return _realBinMapHasBrandCode; }
            }
            /// <summary>
            /// MinValue marks this map as never loaded from a file, so Update skips its first age
            /// check and goes straight to the file.
            /// </summary>
            public DateTime CreateDateTime { get; } = DateTime.MinValue;
            /// <summary>
            /// The issuer name is the card type upper-cased, so a map for "visa" gives IssuerName
            /// "VISA", which GetCardBrand maps to Visacard.
            /// </summary>
            public BinMapDummy(string cardType, bool realBinMapHasBrandCode)
            {
                _realBinMapHasBrandCode = realBinMapHasBrandCode;
                _binMapEntry = new BinMapEntry { CardType = cardType, IssuerName = cardType.ToUpperInvariant() };
            }

            public BinMapEntry LookupPrefix(string cardNumber)
            {
                return _binMapEntry;
            }
        }

        /// <summary>
        /// Shared current map: null until the first GetBinMap call, then either the fixed-answer
        /// map or the last file that parsed.
        /// </summary>
        private static IBinMap _binMapTree;
        /// <summary>
        /// Creates the fixed-answer map on first use so Update always has a map to inspect, then
        /// lets Update refresh it; any call can therefore reach the disk or network.
        /// </summary>
        public static IBinMap GetBinMap()
        {
            if (_binMapTree == null) _binMapTree = new BinMapDummy("UNKNOWN", false);
            Update();
            return _binMapTree;
        }

        /// <summary>
        /// Same as GetBinMap(), but first installs the logger that LogMessage uses for all later
        /// calls.
        /// </summary>
        public static IBinMap GetBinMap(IMsrLogger logger)
        {
            _logger = logger;

            if (_binMapTree == null) _binMapTree = new BinMapDummy("UNKNOWN", false);
            Update();
            return _binMapTree;
        }

        /// <summary>
        /// Null, empty, "credit" and "gc" get the real map. Any other type gets a fixed-answer map
        /// whose every lookup reports that type; for example, "ebt" gives CardType "ebt" and
        /// IssuerName "EBT". The fixed map copies UseBrandCode from the real map, so Update still
        /// runs.
        /// </summary>
        public static IBinMap GetBinMap(string cardType)
        {
            if (cardType == "debit") return new BinMapDummy(cardType, GetBinMap().UseBrandCode);
            if (String.IsNullOrEmpty(cardType) || cardType == "credit" || cardType == "gc") return GetBinMap();
            return new BinMapDummy(cardType, GetBinMap().UseBrandCode);
        }

        static void LogMessage(MsrLogLevel level, string format, params object[] parms)
        {
            _logger?.LogMessage(level, string.Format(format, parms));
        }

        /// <summary>
        /// Turns null, empty and, when trimming, whitespace-only text into null; for example, "  "
        /// gives null and " VS " gives "VS".
        /// </summary>
        private static string NullIfBlank(string s, bool trim = true)
        {
            if (s == null) return null;
            if (trim) s = s.Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Replaces the shared map only if the whole file parses; on an exception the previous map
        /// stays and the exception goes to the caller.
        /// </summary>
        private static void LoadFromFile(string fileName)
        {
            LogMessage(MsrLogLevel.Debug, "Loading BinMap file='" + fileName + "'");
            using (var reader = new StreamReader(fileName))
            {
                _binMapTree = ReadFromFile(reader);
            }
        }

        /// <summary>
        /// Expects a header row with Start, End, MinLen, MaxLen, Check, CardType, IssuerName and
        /// PosiTouchValue; if one is missing, the row indexer throws. EntryName and BrandCode are
        /// optional, and a BrandCode column turns on UseBrandCode.
        /// </summary>
        public static IBinMap ReadFromFile(TextReader tr)
        {
            var table = CsvReader.ReadFile(tr, '\t');
            bool useBrandCode = table.Columns.Contains("BrandCode");
            var bmEntries = from p in table.Rows.Cast<System.Data.DataRow>()
                            select new BinMapEntry
                            {
                                // Every cell is read as text. With a BrandCode column a blank code
                                // becomes "XX"; without that column BrandCode stays null.
                                Start = (string)p["Start"],
                                End = (string)p["End"],
                                MinLen = (string)p["MinLen"],
                                MaxLen = (string)p["MaxLen"],
                                Check = (string)p["Check"],
                                CardType = NullIfBlank((string)p["CardType"]),
                                IssuerName = (string)p["IssuerName"],
                                PosiTouchValue = (string)p["PosiTouchValue"],
                                IssuerEntryName = (table.Columns.Contains("EntryName") ? NullIfBlank(p["EntryName"].ToString()) : null),
                                BrandCode = (useBrandCode ? (NullIfBlank(p["BrandCode"].ToString()) ?? "XX") : null)
                            };

            // Longer Start prefixes sort first, then by text, so starts "4", "51" and "5105" are
            // ordered "5105", "51", "4"; ToArray also runs the deferred query here.
            return new BinMap(bmEntries.OrderByDescending(p => p.Start.Length).ThenBy(p => p.Start).ToArray(), useBrandCode);
        }

        private static void Update()
        {
            bool updateBinMap = false;
            // 1. Check loaded binmap age
            if (_binMapTree.CreateDateTime != DateTime.MinValue)
            {
                // Step 1 only applies to a map read from a file; if that map is still young
                // enough, Update returns without touching the disk or the network.
                TimeSpan age = DateTime.Now.Subtract(_binMapTree.CreateDateTime);
                TimeSpan max_age = TimeSpan.FromDays(ConfigurationManagerEx.GetIntSetting("binMapFileAge", DEFAULT_binRangeFileAge));
                if (BinMapDebug.Enabled)
                {
                    BinMapDebug.Debug("[1] Current file age: {0} Max age: {1}", age, max_age);
                }

                // With binMapFileAge 1, a map created 30 hours ago is 1.25 days old and forces a
                // download whatever the file check finds, because that check can only set
                // updateBinMap, never clear it.
                if (age > max_age)
                {
                    if (BinMapDebug.Enabled) BinMapDebug.Debug("Binmap out-of-date, triggering update");
                    updateBinMap = true;
                }
                else
                {
                    if (BinMapDebug.Enabled) BinMapDebug.Debug("Binmap up to date");
                    return;
                }
            }

            string binrange_path = System.Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting("binMapFile", DEFAULT_binMapFile));
            string binrange_uri = ConfigurationManagerEx.GetStringSetting("binMapURL", DEFAULT_binMapURL);
            FileInfo file_info = new FileInfo(binrange_path);
            if (file_info.Exists)
            {
                // 2. Check binrange file age
                TimeSpan age = DateTime.Now.Subtract(file_info.CreationTime);
                TimeSpan max_age = TimeSpan.FromDays(ConfigurationManagerEx.GetIntSetting("binMapFileAge", DEFAULT_binRangeFileAge));
                // A file older than the limit, or no file at all, leads to a download; a young
                // file is simply reloaded.
                if (age > max_age)
                {
                    updateBinMap = true;
                }
                if (BinMapDebug.Enabled)
                {
                    BinMapDebug.Debug("[2] Current file age: {0} Max age: {1} New file required: {2}",
                        age, max_age, updateBinMap);
                }
            }
            else
            {
                // file not exist - need update
                if (BinMapDebug.Enabled) BinMapDebug.Debug("Binmap file does not exist");
                updateBinMap = true;
            }

            try
            {
                if (updateBinMap)
                {
                    // The previous copy is kept so the catch block can fall back to it if the
                    // download or the parse fails.
                    if (file_info.Exists)
                        File.Copy(file_info.FullName, file_info.FullName + ".bak", true);

                    LogMessage(MsrLogLevel.Debug, "Fetching BinMap");
                    string binmap_data;
                    var req = WebRequest.Create(binrange_uri);
                    // Timeout of 10000 ms, that is ten seconds.
                    req.Timeout = 10000;
                    if (BinMapDebug.Enabled) BinMapDebug.TraceDownloadRequest(req);

                    using (var resp = req.GetResponse())
                    using (var input = resp.GetResponseStream())
                    using (var reader = new StreamReader(input))
                    {
                        binmap_data = reader.ReadToEnd();
                    }

                    File.WriteAllText(binrange_path, binmap_data);
                    // The creation time is reset to now because the age checks read CreationTime,
                    // and overwriting an existing file keeps its old creation time.
                    File.SetCreationTime(binrange_path, DateTime.Now);
                    LogMessage(MsrLogLevel.Debug, "Successfully Fetched BinMap");
                }

                // Runs whether or not a download happened, so a fresh cached file is read into
                // memory on first use.
                LoadFromFile(file_info.FullName);
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Unable to retrieve BinMap " + ex.Message);
                // Any failure above, including a parse error in the new file, falls back to the
                // backup; with no backup the shared map stays as it was, which may be the
                // fixed-answer map.
                if ((new FileInfo(binrange_path + ".bak")).Exists)
                {
                    LogMessage(MsrLogLevel.Error, "BinMap fallback to backup file!");
                    LoadFromFile(binrange_path + ".bak");
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "BinMap is disabled! - " + binrange_path + " is not present.");
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on IssuerName; a null entry, a null name, or a value such as
        /// "Visa" gives UNKNOWN.
        /// </summary>
        public static CardBrand GetCardBrand(BinMapEntry binmapEntry)
        {
            switch (binmapEntry?.IssuerName)
            {
                case "GC":
                case "GIFT":
                    return CardBrand.Giftcard;
                case "MC":
                case "MASTERCARD":
                    return CardBrand.Mastercard;
                case "VS":
                case "VISA":
                    return CardBrand.Visacard;
                case "AX":
                case "AMEX":
                    return CardBrand.Americanexpress;
                case "DC":
                case "DINERSCLUB":
                    return CardBrand.DinersClub;
                case "DS":
                case "DISCOVER":
                    return CardBrand.Discover;
                case "INTERAC":
                    return CardBrand.Interac;
                case "JC":
                case "JCB":
                    return CardBrand.JCB;
                case "UP":
                case "UNIONPAY":
                    return CardBrand.Unionpay;
            }

            return CardBrand.UNKNOWN;
        }
    }
}
