using WelsaLor.GiftCardUtilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorGateway
{
    // The card number a gift-card sale returns to the POS, masked by the network's rules.
    public class GiftCardMaskingTests
    {
        [Fact]
        public void GiveXNumbersKeepTheirIinAndLoseTheTrackData()
        {
            Assert.True(GiftCardTools.IsGiftCardNetwork("GIVEX"));
            IGiftCardMasker masker = GiftCardTools.GetMaskerForNetwork("GIVEX");

            Assert.Equal("603628XXXXX6789012X", masker.MaskCardNumber("6036281234567890123=2512"));
            Assert.Equal("XXXXX6789012345X", masker.MaskCardNumber("1234567890123456"));
            Assert.True(masker.ShouldMaskCardNumber(null, "ACCEPT", null));
        }

        [Fact]
        public void ValueLinkNumbersAreBuiltFromTrackAndAccountOrMaskedAtTheEnd()
        {
            Assert.True(GiftCardTools.IsGiftCardNetwork("VALULINK"));
            IGiftCardMasker masker = GiftCardTools.GetMaskerForNetwork("VALULINK");

            Assert.Equal("356789012345XXXX", masker.MaskCardNumber("1234567890123456=12345678901234567890"));
            Assert.Equal("123456789012XXXX", masker.MaskCardNumber("1234567890123456=2512"));
            Assert.True(masker.ShouldMaskCardNumber(null, "A", null));
            Assert.False(masker.ShouldMaskCardNumber(null, "REJECT", null));
        }

        [Fact]
        public void OtherNetworksAreNoGiftCards()
        {
            Assert.False(GiftCardTools.IsGiftCardNetwork("VISA"));
            Assert.Throws<System.ArgumentException>(() => GiftCardTools.GetMaskerForNetwork("VISA"));
        }
    }
}
