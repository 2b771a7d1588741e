/*
 * Recognises the ValueLink network by an exact, case-sensitive match with a fixed name.
 */
namespace WelsaLor.GiftCardUtilities.ValueLink {
    public static class ValueLinkUtilities {
        const string ValueLinkNetwork = "VALULINK";

        public static bool IsValueLinkNetwork(string network) {
            return network == ValueLinkNetwork;
        }
    }
}
