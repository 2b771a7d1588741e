/*
 * Turns a card source value into text and classifies it. GetDescription returns the text found by
 * DescriptionUtilities, or "UNKNOWN" when none is found. ConvertToEntryMode maps each source to
 * the lowercase entry-mode word sent to the gateway host. IsEmvCard flags the chip-based sources.
 */
using MsrLib.Util;

namespace RbaLib.Upp.Enums
{
    internal static class UppCardSourceExtensions
    {
        public static string GetDescription(this UppCardSource self)
        {
            string descr;
            if (DescriptionUtilities.TryGetDescription(self, out descr))
            {
                return descr;
            }
            // This is the fallback for any value that has no description, so the method never
            // returns null.
            return "UNKNOWN";
        }

        /// <summary>
        /// Converts the value of the <see cref="UppCardSource"/> Enum to the version seen traveling through the host in the gateway
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ConvertToEntryMode(this UppCardSource source)
        {
            switch (source)
            {
                // Quick-chip and standard contact EMV both report as "icc"; only the contactless
                // chip path reports "ricc".
                case UppCardSource.EmvContactQuickChip:
                case UppCardSource.EmvContact:          return "icc";
                case UppCardSource.EmvContactless:      return "ricc";
                case UppCardSource.MsdSwiped:           return "swiped";
                case UppCardSource.Keyed:               return "keyed";
                case UppCardSource.MsdContactless:      return "rfid";
                // Any source not listed above yields null rather than a default word, so callers
                // must handle a missing entry mode.
                default:                                return null;
            }
        }

        public static bool IsEmvCard(this UppCardSource source)
        {
            // MSD contactless is not counted as EMV, even though it is read contactlessly.
            return source == UppCardSource.EmvContact 
                    || source == UppCardSource.EmvContactless 
                    || source == UppCardSource.EmvContactQuickChip;
        }
    }
}
