using MsrLib.Logging;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorReceipts
{
    /// <summary>
    /// Receipts rendered from a transaction's request and response in the US and global formats.
    /// </summary>
    public class ReceiptTests
    {
        private sealed class NullLogger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) { return false; }
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private sealed class Settings : IReceiptSettings
        {
            // Gift cards of one network; other numbers have no issuer.
            public IBinMap GetBinMap(string cardType) { return new BinMap(new[] { new BinMapEntry { Start = "6036", End = "6037", IssuerName = "GIFT" } }, false); }
            public bool CertificationMode => false;
            public bool DisplayPreAuthTransType => false;
            public string MerchantCurrencyCode => "USD";
            public bool PrintSignatureLine => true;
            public string SignatureDisclaimer => "CARDHOLDER AGREES TO PAY";
            public bool ShowTiponReceipt => true;
        }

        private static string Render(string decision, string errorCode, decimal? tip = null, string format = "us", string maskedCardNumber = "411111XXXXXX1111")
        {
            var preq = new POSRequest { TerminalId = "T1", ReceiptWidth = 40 };
            var prsp = new POSResponse { Decision = decision, ErrorCode = errorCode, SignatureRequired = true };
            var treq = new TransactionRequest { TransactionType = TransactionType.Purchase, TransactionAmount = 12.50m, CardType = "credit" };
            var trsp = new TransactionResponse { ApprovedAmount = 12.50m, TipAmount = tip, ApprovalCode = "OK1234", MaskedCardNumber = maskedCardNumber, EntryMode = "swiped" };
            StructuredReceiptResponseFormatter formatter = format == "global"
                ? new GlobalReceiptResponseFormatter(new Settings(), new NullLogger())
                : (StructuredReceiptResponseFormatter)new UsReceiptResponseFormatter(new Settings(), new NullLogger());
            formatter.PopulateReceiptData(preq, prsp, treq, trsp);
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

        [Theory]
        [InlineData("us", "APPROVED")]
        [InlineData("global", "ACCEPTED")]
        public void ApprovedSaleWithTipShowsSubtotalTipTotalAndMaskedCardInEitherFormat(string format, string approved)
        {
            string text = Render("A", "100", 2.00m, format);
            Assert.Contains(approved, text);
            Assert.Matches(@"Subtotal:.*10\.50", text);
            Assert.Matches(@"(Tip|Gratuity):\D*\b2\.00", text);
            Assert.Matches(@"Total:.*12\.50", text);
            Assert.Contains("************1111", text);
            Assert.DoesNotContain("411111", text);
        }

        [Fact]
        public void DeclinedSalePrintsDeclinedWithoutSignatureLine()
        {
            string text = Render("D", "200");
            Assert.Contains("DECLINED", text);
            Assert.DoesNotContain("X ______", text);
        }

        [Fact]
        public void GiftCardNumberTheHostSendsUnmaskedShowsOnlyItsLastFourDigits()
        {
            string text = Render("A", "100", maskedCardNumber: "6036281234567890123");
            Assert.Contains(new string('X', 15) + "0123", text);
            Assert.DoesNotContain("603628", text);
        }
    }
}
