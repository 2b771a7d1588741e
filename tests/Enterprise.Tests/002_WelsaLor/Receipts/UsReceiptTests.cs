using MsrLib.Logging;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorReceipts
{
    /// <summary>
    /// A US receipt rendered from a transaction's request and response (job 8).
    /// </summary>
    public class UsReceiptTests
    {
        private sealed class NullLogger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) { return false; }
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private sealed class Settings : IReceiptSettings
        {
            public IBinMap GetBinMap(string cardType) { return null; }
            public bool CertificationMode => false;
            public bool DisplayPreAuthTransType => false;
            public string MerchantCurrencyCode => "USD";
            public bool PrintSignatureLine => true;
            public string SignatureDisclaimer => "CARDHOLDER AGREES TO PAY";
            public bool ShowTiponReceipt => false;
        }

        private static string Render(string decision, string errorCode)
        {
            var preq = new POSRequest { TerminalId = "T1", ReceiptWidth = 40 };
            var prsp = new POSResponse { Decision = decision, ErrorCode = errorCode, SignatureRequired = true };
            var treq = new TransactionRequest { TransactionType = TransactionType.Purchase, TransactionAmount = 12.50m, CardType = "credit" };
            var trsp = new TransactionResponse { ApprovedAmount = 12.50m, ApprovalCode = "OK1234", MaskedCardNumber = "411111XXXXXX1111", EntryMode = "swiped" };
            new UsReceiptResponseFormatter(new Settings(), new NullLogger()).PopulateReceiptData(preq, prsp, treq, trsp);
            return prsp.ReceiptText;
        }

        [Fact]
        public void ApprovedSaleShowsCentredApprovalLastFourDigitsAndSignatureLine()
        {
            string text = Render("A", "100");
            Assert.Contains("\n" + new string(' ', 16) + "APPROVED\n", text);
            Assert.Contains("************1111", text);
            Assert.Contains("X ______", text);
        }

        [Fact]
        public void DeclinedSalePrintsDeclinedWithoutSignatureLine()
        {
            string text = Render("D", "200");
            Assert.Contains("DECLINED", text);
            Assert.DoesNotContain("X ______", text);
        }
    }
}
