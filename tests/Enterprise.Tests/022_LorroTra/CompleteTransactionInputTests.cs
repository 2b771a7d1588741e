using LorroTra.Data.Transaction;
using melmelor;
using MsrLib;
using Xunit;

namespace Enterprise.Tests.LorroTra
{
    /// <summary>
    /// The host's chip response code (tag 8A) takes its place in the response code list sent to
    /// the reader when the chip transaction is completed.
    /// </summary>
    public class CompleteTransactionInputTests
    {
        private static string CodeListFor(string hostCode)
        {
            var host = new HostResponseData
            {
                ChipData = new ChipData(new[] { new ChipDataElement(0x8A, System.Text.Encoding.ASCII.GetBytes(hostCode)) })
            };
            var input = TransactionInputData.GetCompleteTransactionInput(new MsrDeviceDriverBase.PaymentAuthorizeResponseData(null, host));
            return input[Parameter.TLV_AUTHORIZATION_RESPONSE_CODE_LIST];
        }

        [Fact]
        public void HostCodes02And10ReplaceTheirDefaultCodesInTheList()
        {
            // "Y1Z1Y2Z2Y3Z3" then 00 05 01 04, hex-encoded ASCII.
            Assert.Equal("59315A3159325A3259335A333030303530323034", CodeListFor("02"));
            Assert.Equal("59315A3159325A3259335A333130303530313034", CodeListFor("10"));
        }
    }
}
