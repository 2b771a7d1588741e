using System.IO;
using MsrLib.Enums;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorBinMap
{
    public class BinMapManagerTests
    {
        private const string Header = "Start\tEnd\tMinLen\tMaxLen\tCheck\tCardType\tIssuerName\tPosiTouchValue\n";

        private static IBinMap ReadMap(string rows)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, Header + rows);
                using (var reader = new StreamReader(path))
                    return BinMapManager.ReadFromFile(reader);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void BrandOfACardComesFromItsPrefixInTheMapFile()
        {
            IBinMap map = ReadMap("4\t5\t16\t16\tY\tcredit\tVISA\t1\n51\t56\t16\t16\tY\tcredit\tMC\t2\n");

            Assert.Equal(CardBrand.Visacard, BinMapManager.GetCardBrand(map.LookupPrefix("4111111111111111")));
            Assert.Equal(CardBrand.Mastercard, BinMapManager.GetCardBrand(map.LookupPrefix("5500XXXXXXXX0004")));
            Assert.Equal(CardBrand.UNKNOWN, BinMapManager.GetCardBrand(map.LookupPrefix("6011000000000004")));
        }

        [Fact]
        public void TheLongerPrefixWinsOverTheShorterRangeHoldingIt()
        {
            IBinMap map = ReadMap("4\t5\t16\t16\tY\tcredit\tVISA\t1\n6011\t6012\t16\t16\tY\tcredit\tDISCOVER\t3\n6\t7\t16\t16\tY\tgc\tGIFT\t4\n");

            Assert.Equal(CardBrand.Discover, BinMapManager.GetCardBrand(map.LookupPrefix("6011000000000004")));
            Assert.Equal(CardBrand.Giftcard, BinMapManager.GetCardBrand(map.LookupPrefix("6200000000000000")));
        }

        [Fact]
        public void AnEmptyQuotedFieldInTheMapFileEndsAtItsClosingQuote()
        {
            IBinMap map = ReadMap("4\t5\t16\t16\tY\t\"\"\tVISA\t1\n51\t56\t16\t16\tY\tcredit\tMC\t2\n");

            Assert.Equal(CardBrand.Visacard, BinMapManager.GetCardBrand(map.LookupPrefix("4111111111111111")));
            Assert.Equal(CardBrand.Mastercard, BinMapManager.GetCardBrand(map.LookupPrefix("5500XXXXXXXX0004")));
        }
    }
}
