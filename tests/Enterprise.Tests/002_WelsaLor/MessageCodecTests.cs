using System.IO;
using System.Text;
using Synolix.Codec.Cobol;
using Synolix.Codec.Standard;
using WelsaLor;
using Xunit;

namespace Enterprise.Tests.WelsaLorMessages
{
    /// <summary>
    /// POS messages as the daemon's connections hand them to the codecs: bytes in, request
    /// object out, and the reply encoded through the cookie the decoder returned.
    /// </summary>
    public class MessageCodecTests
    {
        private const char STX = '\u0002';
        private const char FS = '\u001C';

        private static byte[] StandardMessage(string functionCode, params string[] pairs)
        {
            var sb = new StringBuilder(StandardCodecUtil.CreateMessageHeader(7, "POS", 3));
            sb.Append(STX).Append(functionCode);
            foreach (var pair in pairs)
                sb.Append(FS).Append(pair);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        [Fact]
        public void StandardTransactionRequestDecodesAndItsResponseEncodesBackToTheSameValues()
        {
            var codex = new StandardMessageCodex(null);
            object cookie;
            var request = (TransactionRequest)codex.Decode(StandardMessage("POITRANS_REQ",
                "storeId=S100", "chargeAmount=12.50", "transType=P", "cardSource=C", "requestId=R-1"), out cookie);

            Assert.Equal("S100", request.StoreId);
            Assert.Equal(12.50m, request.TransactionAmount);
            Assert.Equal(TransactionType.Purchase, request.TransactionType);
            Assert.Equal(PaymentDataSource.Card, request.PaymentDataSource);
            Assert.Equal("R-1", request.RequestId);

            var response = new TransactionResponse
            {
                Decision = "A", ErrorCode = "100", Message = "APPROVED",
                RequestId = request.RequestId, ApprovedAmount = 12.50m, ApprovalCode = "OK1234", MaskedCardNumber = "XXXXXXXXXXXX1111",
            };
            var ms = new MemoryStream();
            codex.Encode(ms, response, cookie);
            string wire = Encoding.UTF8.GetString(ms.ToArray());
            // The reply echoes the request's header and carries the reply's function code.
            Assert.StartsWith(StandardCodecUtil.CreateMessageHeader(7, "POS", 3) + STX + "POITRANS_RSP", wire);

            object rspCookie;
            var decoded = (TransactionResponse)codex.Decode(ms.ToArray(), out rspCookie);
            Assert.Equal("A", decoded.Decision);
            Assert.Equal("100", decoded.ErrorCode);
            Assert.Equal("APPROVED", decoded.Message);
            Assert.Equal("R-1", decoded.RequestId);
            Assert.Equal(12.50m, decoded.ApprovedAmount);
            Assert.Equal("OK1234", decoded.ApprovalCode);
            Assert.Equal("XXXXXXXXXXXX1111", decoded.MaskedCardNumber);
        }

        private static string CobolTransQ001(string amount)
        {
            return "TRANQ001" + "000000007"
                + "S100".PadRight(16) + "CUST1".PadRight(16) + "CLERK9".PadRight(16)
                + "MRC-42".PadRight(25) + "000123" + amount + "         "
                + "P" + "00000000" + "C" + "R-1".PadRight(32);
        }

        [Fact]
        public void CobolTransQ001RequestDecodesAndItsTransA001ResponseEncodesBackToTheSameValues()
        {
            var codec = new CobolMessageCodec(null);
            object cookie;
            var request = (TransactionRequest)codec.Decode(Encoding.ASCII.GetBytes(CobolTransQ001("000001250")), out cookie);

            Assert.Equal(7, request.LaneId);
            Assert.Equal("S100", request.StoreId);
            Assert.Equal("CUST1", request.CustomerId);
            Assert.Equal("CLERK9", request.ClerkId);
            Assert.Equal("MRC-42", request.MerchantReferenceCode);
            Assert.Equal("000123", request.InvoiceNumber);
            Assert.Equal(12.50m, request.TransactionAmount);
            Assert.Null(request.TaxAmount);
            Assert.Equal(TransactionType.Purchase, request.TransactionType);
            Assert.Equal(PaymentDataSource.Card, request.PaymentDataSource);
            Assert.Equal("R-1", request.RequestId);

            var response = new TransactionResponse
            {
                Decision = "A", ErrorCode = "100", Message = "APPROVED",
                RequestId = "R-1", ApprovedAmount = 12.50m, AccountBalance = 87.25m,
                MaskedCardNumber = "XXXXXXXXXXXX1111", ApprovalCode = "OK123456", CardTypeCode = 1,
            };
            var ms = new MemoryStream();
            codec.Encode(ms, response, cookie);
            Assert.StartsWith("TRANA001A", Encoding.ASCII.GetString(ms.ToArray()));

            object rspCookie;
            var decoded = (TransactionResponse)codec.Decode(ms.ToArray(), out rspCookie);
            Assert.Equal("A", decoded.Decision);
            Assert.Equal("APPROVED", decoded.Message);
            Assert.Equal("100", decoded.ErrorCode);
            Assert.Equal("R-1", decoded.RequestId);
            Assert.Equal(87.25m, decoded.AccountBalance);
            Assert.Equal(12.50m, decoded.ApprovedAmount);
            Assert.Equal("XXXXXXXXXXXX1111", decoded.MaskedCardNumber);
            // The approval code field is 6 wide; the longer code is cut.
            Assert.Equal("OK1234", decoded.ApprovalCode);
            Assert.Equal(1, decoded.CardTypeCode);
        }

        [Fact]
        public void CobolTranQ003RequestIsAnsweredInTheTranA002LayoutWhoseTokenDecodesPastTheReservedField()
        {
            var codec = new CobolMessageCodec(null);
            string q003 = "TRANQ003" + "000000002"
                + "S100".PadRight(16) + "T-77".PadRight(16) + "CUST1".PadRight(16) + "CLERK9".PadRight(16)
                + "MRC-42".PadRight(25) + "000123" + "000002000" + "000000150"
                + "S" + "00000000" + "C" + "R-2".PadRight(32) + new string(' ', 20);
            object cookie;
            var request = (TransactionRequest)codec.Decode(Encoding.ASCII.GetBytes(q003), out cookie);
            Assert.Equal("T-77", request.TerminalId);
            Assert.Equal(1.50m, request.TaxAmount);
            Assert.Equal(TransactionType.Purchase, request.TransactionType);

            var response = new TransactionResponse
            {
                Decision = "A", RequestId = "R-2", ApprovedAmount = 20.00m, SigCaptured = true, CardTypeCode = 2,
                Token = "9411111111111111", ExpiryDate = "1227", CardIssuerName = "VISA",
            };
            var ms = new MemoryStream();
            codec.Encode(ms, response, cookie);
            Assert.StartsWith("TRANA002", Encoding.ASCII.GetString(ms.ToArray()));

            object rspCookie;
            var decoded = (TransactionResponse)codec.Decode(ms.ToArray(), out rspCookie);
            Assert.Equal(2, decoded.CardTypeCode);
            Assert.True(decoded.SigCaptured);
            Assert.Equal("9411111111111111", decoded.Token);
            Assert.Equal("1227", decoded.ExpiryDate);
            Assert.Equal("VISA", decoded.CardIssuerName);
        }

        [Fact]
        public void OlderResponseFormsCloneToACopyOfTheirOwnValues()
        {
            var opera = new WelsaLor.Compatibility.TransactionResponseOperaFigaro { Decision = "A", RequestId = "R-3" };
            var operaCopy = opera.Clone();
            Assert.NotSame(opera, operaCopy);
            Assert.Equal("A", operaCopy.Decision);
            Assert.Equal("R-3", operaCopy.RequestId);

            var v1 = new WelsaLor.Compatibility.TransactionResponseV1 { Decision = "D", Message = "DECLINED" };
            var v1Copy = v1.Clone();
            Assert.NotSame(v1, v1Copy);
            Assert.Equal("D", v1Copy.Decision);
            Assert.Equal("DECLINED", v1Copy.Message);
        }

        [Fact]
        public void MalformedMessagesGiveAnErrorRequestWhoseReplyEncodes()
        {
            // Cobol: the required amount is not a number.
            var cobol = new CobolMessageCodec(null);
            object cookie;
            var request = Assert.IsType<ErrorRequest>(cobol.Decode(Encoding.ASCII.GetBytes(CobolTransQ001("00000AB50")), out cookie));
            Assert.Equal(RequestType.Transport, request.RequestType);
            var reply = (ErrorResponse)request.GetResponseMessage();
            Assert.Equal("E", reply.Decision);
            Assert.Contains("TransactionAmount", reply.Message);

            var ms = new MemoryStream();
            cobol.Encode(ms, reply, cookie);
            object rspCookie;
            var decoded = Assert.IsType<ErrorResponse>(cobol.Decode(ms.ToArray(), out rspCookie));
            Assert.Equal("E", decoded.Decision);
            // The message text field is 50 wide.
            Assert.StartsWith(decoded.Message, reply.Message);

            // An unknown Cobol message type.
            var unknown = Assert.IsType<ErrorRequest>(cobol.Decode(Encoding.ASCII.GetBytes("TRANQ999000000007"), out cookie));
            Assert.Equal("Invalid message type TRANQ999", unknown.ErrorData.Message);

            // Standard: no STX after the header.
            var codex = new StandardMessageCodex(null);
            var bad = Assert.IsType<ErrorRequest>(codex.Decode(Encoding.UTF8.GetBytes("garbage"), out cookie));
            Assert.Equal("E", bad.ErrorData.Decision);
        }
    }
}
