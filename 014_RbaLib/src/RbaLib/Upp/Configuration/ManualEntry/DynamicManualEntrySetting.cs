/*
 * Immutable pair of flags saying whether manual card entry needs a CVV and an expiration date. The
 * shared Default instance requires both.
 */
namespace RbaLib.Upp.Configuration.ManualEntry
{
    internal class DynamicManualEntrySetting
    {
        public static DynamicManualEntrySetting Default = new DynamicManualEntrySetting(true, true);

        public bool CvvRequired { get; }
        public bool ExpirationDateRequired { get; }

        public DynamicManualEntrySetting(bool cvvRequired, bool expirationDateRequired)
        {
            CvvRequired = cvvRequired;
            ExpirationDateRequired = expirationDateRequired;
        }
    }
}
