/*
 * Encodes and decodes the TRANQ004 transaction request. It carries the same leading fields and
 * enum maps as TRANQ003, then six more fields from IndustryDataType to RoomRate, then a 20-wide
 * reserved tail. Decode reads every field in order, taking the lane from the cookie data, and then
 * sets the cookie's encoder to a new TranA004Codec instance. Encode lets the base class write
 * first and then writes the same fields in the same order, so both directions follow one layout.
 */
using System;
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    public class TranQ004Codec : CobolMessageEncoderBase
    {
        public TranQ004Codec() : base("TRANQ004") { }

        public static readonly EnumCodec<TransactionType> TransactionTypeCodec;
        public static readonly EnumCodec<PaymentDataSource> PaymentDataSourceCodec;

        /// <summary>
        /// Maps Purchase to "S", Return to "R", Card to "C" and RequestId to "R", exactly as
        /// TranQ003Codec does. Each map is filled before Compact is called on it.
        /// </summary>
        static TranQ004Codec()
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
        /// The fields that Decode reads and Encode writes have declared widths summing to 247. That
        /// is the 155 leading characters of TRANQ003 up to OrderRequestId, then 10, 20, 10, 10, 5
        /// and 17, then the 20-wide reserved tail.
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
            public static readonly CobolField IndustryDataType = new CobolField("IndustryDataType", 10);
            public static readonly CobolField FolioNumber = new CobolField("FolioNumber", 20);
            public static readonly CobolField CheckinDate = new CobolField("CheckinDate", 10);
            public static readonly CobolField CheckoutDate = new CobolField("CheckOutDate", 10);
            public static readonly CobolField ExpectedDuration = new CobolField("ExpectedDuration", 5);
            public static readonly CobolField RoomRate = new CobolField("RoomRate", 17);
            public static readonly CobolField RoomNumber = new CobolField("RoomNumber", 8);
            public static readonly CobolField Reserved1 = new CobolField("Reserved1", 20);
        }

        public static TransactionRequest Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var q = new TransactionRequest();

            // LaneId is taken from the cookie's TerminalId, not from the TerminalId field in the
            // message body.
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
            // The 8-character field is parsed as hex into an int and cast to TransactionOptions.
            // Encode reverses this with an int cast and WriteHex, so any flag combination that
            // fits in 32 bits fits the eight digits.
            q.Options = (TransactionOptions)r.ReadHex(Fields.OptionsCode);
            q.PaymentDataSource = r.ReadEnum<PaymentDataSource>(Fields.PaymentDataSource, PaymentDataSourceCodec);
            q.RequestId = r.ReadString(Fields.OrderRequestId);
            // The six industry fields are read with ReadString and kept as strings. The two dates,
            // ExpectedDuration and RoomRate are not parsed into dates or numbers here.
            q.IndustryDataType = r.ReadString(Fields.IndustryDataType);
            q.FolioNumber = r.ReadString(Fields.FolioNumber);
            q.CheckinDate = r.ReadString(Fields.CheckinDate);
            q.CheckoutDate = r.ReadString(Fields.CheckoutDate);
            q.ExpectedDuration = r.ReadString(Fields.ExpectedDuration);
            q.RoomRate = r.ReadString(Fields.RoomRate);
            // Reading the reserved tail consumes its 20 characters even though the value is
            // dropped.
            r.ReadString(Fields.Reserved1);
            // Each decoded TRANQ004 request gets a fresh TranA004Codec as the cookie's encoder,
            // where a TRANQ003 request gets a TranA002Codec. The encoder is set only after every
            // read has succeeded.
            ccd.Encoder = new TranA004Codec();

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
            w.WriteString(Fields.IndustryDataType, q.IndustryDataType);
            w.WriteString(Fields.FolioNumber, q.FolioNumber);
            w.WriteString(Fields.CheckinDate, q.CheckinDate);
            w.WriteString(Fields.CheckoutDate, q.CheckoutDate);
            w.WriteString(Fields.ExpectedDuration, q.ExpectedDuration);
            // RoomRate is written as a string, matching Decode, rather than through WriteDecimal
            // like the amount fields.
            w.WriteString(Fields.RoomRate, q.RoomRate);
            w.WriteString(Fields.Reserved1, "");
        }
    }
}
