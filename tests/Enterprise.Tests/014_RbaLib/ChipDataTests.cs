using System.IO;
using MsrLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// EMV TLV data as the drivers and the host answer carry it.
    /// </summary>
    public class ChipDataTests
    {
        // 9F02 amount (BCD 000000001234), 5F2A currency (0124), 50 label (text), with the
        // two-byte length prefix the terminals send.
        private static readonly byte[] Prefixed =
        {
            0x00, 0x14,
            0x9F, 0x02, 0x06, 0x00, 0x00, 0x00, 0x00, 0x12, 0x34,
            0x5F, 0x2A, 0x02, 0x01, 0x24,
            0x50, 0x04, (byte)'V', (byte)'I', (byte)'S', (byte)'A',
        };

        [Fact]
        public void ParsesPrefixedTlvAndSerialisesItBack()
        {
            var cd = new ChipData(Prefixed);

            Assert.Equal(3, cd.Count);
            Assert.Equal(new byte[] { 0x01, 0x24 }, cd.GetRawValue(0x5F2A));
            Assert.Equal(1234, cd.GetNumericValue(0x9F02));
            Assert.Equal(12.34m, cd.GetNumericValue(0x9F02, 2));
            Assert.Equal("VISA", cd.GetStringValue(0x50));
            Assert.Null(cd.GetRawValue(0x9F03));
            Assert.Equal(Prefixed, cd.Serialize());
        }

        [Fact]
        public void BinaryValueIsScaledByTheExponent()
        {
            Assert.Equal(12.34m, new ChipDataElement(0x81, new byte[] { 0x00, 0x00, 0x04, 0xD2 }).GetBinValue(2));
        }

        [Fact]
        public void LongFormLengthsAndBrokenInput()
        {
            var value = new byte[200];
            value[199] = 0x7F;
            var big = new ChipDataElement(0x9F10, value);
            byte[] tlv = big.SerializeTLV();
            Assert.Equal(new byte[] { 0x9F, 0x10, 0x81, 0xC8 }, new[] { tlv[0], tlv[1], tlv[2], tlv[3] });

            var back = new ChipData(tlv, false);
            Assert.Equal(value, back.GetRawValue(0x9F10));

            Assert.Null(new ChipData().Serialize());
            // A length running past the data is refused.
            Assert.Throws<InvalidDataException>(() => new ChipData(new byte[] { 0x5A, 0x08, 0x41, 0x11 }, false));
        }
    }
}
