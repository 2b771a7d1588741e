/*
 * Encodes and decodes the TRANQ001 transaction request, the shortest of the request layouts here,
 * with no TerminalId field and no reserved tail. The static constructor builds two enum maps.
 * Decode fills a TransactionRequest and then sets the cookie's encoder to a new TransA001Codec.
 * Encode lets the base class write first and then writes the same fields in the order Decode reads
 * them.
 */
using System;
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    public class TransQ001Codec : CobolMessageEncoderBase
    {
        public TransQ001Codec() : base("TRANQ001") { }

        public static readonly EnumCodec<TransactionType> TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource> PaymentDataSourceCodec;

        /// <summary>
        /// Purchase maps to "P" here, whereas TranQ003Codec and TranQ004Codec map it to "S", so the
        /// same transaction type travels as different letters depending on the message type. Each
        /// map is filled before Compact is called on it.
        /// </summary>
        static TransQ001Codec()
        {
            TransactionTypeCodec = new EnumCodec<TransactionType>();
            TransactionTypeCodec.Add(TransactionType.Purchase, "P");
            TransactionTypeCodec.Add(TransactionType.Return, "R");
            TransactionTypeCodec.Compact();

            PaymentDataSourceCodec = new EnumCodec<PaymentDataSource>();
            PaymentDataSourceCodec.Add(PaymentDataSource.Card, "C");
            PaymentDataSourceCodec.Add(PaymentDataSource.RequestId, "R");
            PaymentDataSourceCodec.Compact();
        }

        /// <summary>
        /// Declared widths add up to 139: three 16-wide ids, then 25, 6, 9, 9, 1, 8, 1 and 32.
        /// </summary>
        private static class Fields
        {
            public static readonly CobolField StoreId = new CobolField("StoreId", 16);
            public static readonly CobolField CustomerId = new CobolField("CustomerId", 16);
            public static readonly CobolField ClerkId = new CobolField("ClerkId", 16);
            public static readonly CobolField MerchantReferenceCode = new CobolField("MerchantReferenceCode", 25);
            public static readonly CobolField InvoiceNumber = new CobolField("InvoiceNumber", 6);
            public static readonly CobolField TransactionAmount = new CobolField("TransactionAmount", 9);
            public static readonly CobolField TaxAmount = new CobolField("TaxAmount", 9);
            public static readonly CobolField TransactionType = new CobolField("TransactionType", 1);
            public static readonly CobolField OptionsCode = new CobolField("OptionsCode", 8);
            public static readonly CobolField PaymentDataSource = new CobolField("PaymentDataSource", 1);
            public static readonly CobolField OrderRequestId = new CobolField("OrderRequestId", 32);
        }

        public static TransactionRequest Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var q = new TransactionRequest();

            // The lane comes from the cookie's TerminalId, since this layout carries no terminal
            // field of its own.
            q.LaneId = ccd.TerminalId;
            q.StoreId = r.ReadString(Fields.StoreId);
            q.CustomerId = r.ReadString(Fields.CustomerId);
            q.ClerkId = r.ReadString(Fields.CustomerId);
            q.MerchantReferenceCode = r.ReadString(Fields.MerchantReferenceCode);
            q.InvoiceNumber = r.ReadString(Fields.InvoiceNumber);
            q.TransactionAmount = r.ReadDecimal(Fields.TransactionAmount);
            q.TaxAmount = r.ReadOptDecimal(Fields.TaxAmount);
            q.TransactionType = r.ReadEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec);
            // The options field is eight hex characters, parsed into an int and cast to
            // TransactionOptions flags.
            q.Options = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            q.PaymentDataSource = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            q.RequestId = r.ReadString(Fields.OrderRequestId);

            // Pairs every decoded TRANQ001 request with the TRANA001 response codec. The encoder
            // is set after all fields are read, so a read that throws leaves the previous encoder
            // in place.
            ccd.Encoder = new TransA001Codec();
            return q;
        }
        protected override void Encode(CobolMessageWriter w, Object message, CobolCookieData ccd)
        {
            base.Encode(w, message, ccd);
            // The cast throws InvalidCastException if the message is not a TransactionRequest.
            var q = (TransactionRequest)message;
            w.WriteString(Fields.StoreId, q.StoreId);
            w.WriteString(Fields.CustomerId, q.CustomerId);
            w.WriteString(Fields.ClerkId, q.ClerkId);
            w.WriteString(Fields.MerchantReferenceCode, q.MerchantReferenceCode);
            w.WriteString(Fields.InvoiceNumber, q.InvoiceNumber);
            w.WriteDecimal(Fields.TransactionAmount, q.TransactionAmount);
            w.WriteDecimal(Fields.TaxAmount, q.TaxAmount);
            w.WriteEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec, q.TransactionType);
            w.WriteHex(Fields.OptionsCode, (int)q.Options);
            w.WriteEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec, q.PaymentDataSource);
            w.WriteString(Fields.OrderRequestId, q.RequestId);
        }
    }
}
