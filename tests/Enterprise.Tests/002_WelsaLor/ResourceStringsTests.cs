using Xunit;

namespace Enterprise.Tests.WelsaLorMessages
{
    public class ResourceStringsTests
    {
        [Fact]
        public void LookupsReturnTheTextsOfTheDesignerFile()
        {
            Assert.Equal("Aborted", WelsaLor.ResourceStrings.ResourceStrings.Aborted);
            // A key with a space and a text with quotes, as the designer file gives them.
            Assert.Equal("Connection Dropped", WelsaLor.ResourceStrings.ResourceStrings.Connection_Dropped);
            Assert.Equal("The CardType field must be set to \"C\" (credit) for a Zero Amount auth",
                WelsaLor.ResourceStrings.ResourceStrings.Zero_Amount_Auth_Requires_A_Credit_CardType);
        }
    }
}
