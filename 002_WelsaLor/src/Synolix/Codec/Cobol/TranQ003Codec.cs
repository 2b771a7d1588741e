/*
 * Encodes and decodes the TRANQ003 transaction request as fixed-width fields. The static
 * constructor builds two single-letter enum maps that are used in both directions. Decode fills a
 * TransactionRequest field by field, taking the lane from the cookie data rather than from the
 * message. It then sets the cookie's encoder to a new TranA002Codec. Encode lets the base class
 * write first and then writes the same fields in the order Decode reads them, ending with a
 * 20-wide reserved slot.
 */
using System;
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    public class TranQ003Codec : CobolMessageEncoderBase
    {
        public TranQ003Codec() : base("TRANQ003") { }

        public static readonly EnumCodec<TransactionType> TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource> PaymentDataSourceCodec;

        /// <summary>
        /// Each map is filled completely before Compact is called on it. Purchase is sent as "S"
        /// here, whereas TransQ001Codec sends it as "P"; Return uses "R" in both.
        /// </summary>
        static TranQ003Codec()
        {
            TransactionTypeCodec = new EnumCodec<TransactionType>();
            TransactionTypeCodec.Add(TransactionType.Purchase, "S");
            TransactionTypeCodec.Add(TransactionType.Return, "R");
            TransactionTypeCodec.Compact();

            PaymentDataSourceCodec = new EnumCodec<PaymentDataSource>();
            PaymentDataSourceCodec.Add(PaymentDataSource.Card, "C");
            PaymentDataSourceCodec.Add(PaymentDataSource.RequestId, "R");
            PaymentDataSourceCodec.Compact();
        }

        /// <summary>
        /// Declared widths add up to 175: four 16-wide ids, then 25, 6, 9, 9, 1, 8, 1 and 32, and
        /// finally the 20-wide reserved tail.
        /// </summary>
        private static class Fields
        {
            public static readonly CobolField StoreId = new CobolField("StoreId", 16);
            public static readonly CobolField TerminalId = new CobolField("TerminalId", 16);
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
            public static readonly CobolField Reserved1 = new CobolField("Reserved1", 20);
        }

        public static TransactionRequest Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var q = new TransactionRequest();

            // LaneId comes from the cookie's TerminalId, which is separate from the TerminalId
            // field read from the message body just below.
            q.LaneId = ccd.TerminalId;
            q.StoreId = r.ReadString(Fields.StoreId);
            q.TerminalId = r.ReadString(Fields.TerminalId);
            q.CustomerId = r.ReadString(Fields.CustomerId);
            q.ClerkId = r.ReadString(Fields.CustomerId);
            q.MerchantReferenceCode = r.ReadString(Fields.MerchantReferenceCode);
            q.InvoiceNumber = r.ReadString(Fields.InvoiceNumber);
            q.TransactionAmount = r.ReadDecimal(Fields.TransactionAmount);
            q.TaxAmount = r.ReadOptDecimal(Fields.TaxAmount);
            q.TransactionType = r.ReadEnum<TransactionType>(Fields.TransactionType, TransactionTypeCodec);
            // The eight hex characters are parsed into an int and cast to the TransactionOptions
            // flags. Eight hex digits cover all 32 bits of that int, and Encode writes the value
            // back with WriteHex.
            q.Options = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            q.PaymentDataSource = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            q.RequestId = r.ReadString(Fields.OrderRequestId);
            // The reserved tail is read and dropped so that the whole 20-wide slot is consumed.
            r.ReadString(Fields.Reserved1);
            // Every decoded request replaces the cookie's encoder with a fresh TranA002Codec. This
            // happens only after all reads succeed, so a read that throws leaves the previous
            // encoder in place.
            ccd.Encoder = new TranA002Codec();

            return q;
        }

        protected override void Encode(CobolMessageWriter w, Object message, CobolCookieData ccd)
        {
            base.Encode(w, message, ccd);
            // The cast throws InvalidCastException if the message is not a TransactionRequest.
            var q = (TransactionRequest)message;
            w.WriteString(Fields.StoreId, q.StoreId);
            w.WriteString(Fields.TerminalId, q.TerminalId);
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
            w.WriteString(Fields.Reserved1, "");
        }
    }
}
