/*
 * Identifies GiveX gift cards by network name or by card-number prefix. The prefix list is four
 * built-in IINs unless the "givexBins" app setting gives a comma- or semicolon-separated list,
 * which then replaces the defaults entirely. The list is built on first access to GivexIsoIin and
 * cached for the life of the process. IsGivex compares the prefixes against track 2 data when it
 * is present, and otherwise against a masked PAN from the event.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using MsrLib;

namespace WelsaLor.GiftCardUtilities.GiveX
{
    public static class GiveXUtilities
    {
        private const string GivexIsoIin1 = "603628";
        private const string GivexIsoIin2 = "603571";
        private const string GivexIsoIin3 = "308616";
        private const string GivexIsoIin4 = "627529";
        private const string GivexNetwork = "GIVEX";
        private const string GivexEnumVal = "504";

        private static readonly ReadOnlyCollection<string> DefaultGivexIsoIin =
            new ReadOnlyCollection<string>(
                new[]
                {
                    GivexIsoIin1,
                    GivexIsoIin2,
                    GivexIsoIin3,
                    GivexIsoIin4
                });

        private static string[] _giveexIsoIins;

        public static bool IsGiveXNetwork(string network)
        {
            // Accepts either the network name or its numeric code as the network value.
            return (network == GivexNetwork || network == GivexEnumVal);
        }

        private static string[] GetGivExBins()
        {
            var result = DefaultGivexIsoIin.ToArray();
            var binList = ConfigurationManager.AppSettings["givexBins"];

            if (!string.IsNullOrEmpty(binList))
            {
                // Example: " 111111; 222222,," yields ["111111", "222222"]. Empty pieces are
                // dropped and each entry is trimmed.
                result = binList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                    .ToArray();
            }

            return result;
        }

        public static string[] GivexIsoIin
        {
            get
            {
                // The first access reads configuration. Later changes to "givexBins" are not seen.
                if (_giveexIsoIins == null)
                {
                    _giveexIsoIins = GetGivExBins();
                }

                return _giveexIsoIins;
            }
        }

        public static bool IsGivex(MsrOperationEventArgs e)
        {
            if (e.Track2 != null && e.Track2.Length > 0)
            {
                // Compares the first x.Length characters of track 2 with each prefix, so prefixes
                // of different lengths work side by side.
                if (GivexIsoIin.Any(x => x == e.Track2.Substring(0, x.Length)))
                {
                    return true;
                }
            }
            else
            {
                try
                {
                    // Without track 2, asks the event for a masked PAN and passes the prefix
                    // length as the first argument. The whole result is compared to the prefix.
                    if (GivexIsoIin.Any(x => e.GetMaskedPan(x.Length, 0, 'X') == x))
                    {
                        return true;
                    }
                }
                catch
                {
                    // An exception while building the masked PAN is treated as "not GiveX" rather
                    // than thrown.
                    return false;
                }
            }
            
            return false;
        }
    }
}
