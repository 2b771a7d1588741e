/*
 * Loads the "PrintErrorCode" column of a tab-separated file into a GivexErrorCodes set and caches
 * it in a static field. The file path comes from the "GivExFile" setting, with environment
 * variables expanded. After one successful load the file is never read again, even if the path
 * setting changes. A failed load is logged and returns an empty set without caching it, so the
 * next call tries again.
 */
using System;
using System.Collections.Generic;
using WelsaLor.Utilities;
using System.Data;
using MsrLib.Logging;

namespace WelsaLor.GiftCardUtilities.GiveX
{
    class GixexErrorCodeManager
    {
        private static GivexErrorCodes loadedCodes;
        private const string CONFIG_GivexFile = "GivExFile";
        private const string DEFAULT_GivexFile = @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\Givex.DAT";
        private static GivexErrorCodes LoadFromFile(IMsrLogger _logger, string fileName)
        {
            try
            {
                // The cache check ignores fileName, so the first successful path stays in use for
                // the process.
                if (loadedCodes != null)
                {
                    return loadedCodes;
                }

                _logger.LogMessage(MsrLogLevel.Info, $"Loading Givex file {fileName}");
                DataTable fileContent = CsvReader.ReadFile(fileName, '\t');

                List<string> list = new List<string>();
                foreach (DataRow row in fileContent.Rows)
                {
                    // A DBNull cell converts to an empty string and is added. A missing column
                    // throws and is handled by the catch below.
                    string printVal = row?["PrintErrorCode"].ToString();

                    if (printVal != null)
                        list.Add(printVal);
                }

                loadedCodes = new GivexErrorCodes(list);
                return loadedCodes;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Failed to load Givex.dat" + ex.Message);
                return new GivexErrorCodes(new string[] { });
            }
        }

        public static GivexErrorCodes GetPrintErrorCodes(IMsrLogger logger)
        {
            // The path setting is read on every call, but it only matters until the first
            // successful load.
            string fileName = Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting(CONFIG_GivexFile, DEFAULT_GivexFile));
            return LoadFromFile(logger, fileName);
        }


    }
}
