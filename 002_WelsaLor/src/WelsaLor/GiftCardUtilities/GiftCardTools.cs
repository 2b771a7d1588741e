/*
 * Picks the masker for a gift card network by testing GiveX first, then ValueLink. Both maskers
 * are created once and shared by every caller, so they must not keep state between calls.
 */
using System;
using WelsaLor.GiftCardUtilities.GiveX;
using WelsaLor.GiftCardUtilities.ValueLink;

namespace WelsaLor.GiftCardUtilities {
    public static class GiftCardTools {
        static readonly GiveXMasker _giveXMasker = new GiveXMasker();
        static readonly ValueLinkMasker _valueLinkMasker = new ValueLinkMasker();

        public static bool IsGiftCardNetwork(string network) {
            return
                GiveXUtilities.IsGiveXNetwork(network) ||
                ValueLinkUtilities.IsValueLinkNetwork(network);
        }

        public static IGiftCardMasker GetMaskerForNetwork(string network) {
            if (GiveXUtilities.IsGiveXNetwork(network))
                return _giveXMasker;
            if (ValueLinkUtilities.IsValueLinkNetwork(network))
                return _valueLinkMasker;
            // A network that matches neither test ends here; callers can check IsGiftCardNetwork
            // first to avoid this exception.
            throw new ArgumentException("Unknown gift card network");
        }
    }
}
