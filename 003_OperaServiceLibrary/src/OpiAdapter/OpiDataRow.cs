/*
 * Holds one stored record as a flat set of settable properties, filled either by a caller through
 * the empty constructor or column by column from a DataRow. Each column goes through
 * NullableConvert, and the property's type, nullable or not, decides which conversion and fallback
 * are used.
 */
using System;
using System.Data;

using ZENLEVIO.DorneMex.Common;

namespace OperaServiceLibrary.OpiAdapter
{
    public class OpiDataRow
    {
        public OpiDataRow()
        {

        }

        /// <summary>
        /// A null dataRow does not throw here, because ?. turns every indexer read into null before
        /// NullableConvert sees it. A non-null row missing any named column throws from the DataRow
        /// indexer, so the source query must supply all of them.
        /// </summary>
        public OpiDataRow(DataRow dataRow)
        {
            // Columns feeding non-nullable long, decimal and bool properties pass an explicit
            // fallback of 0 or false.
            id = NullableConvert.ToInt64(dataRow?["Id"], 0);
            originalId = NullableConvert.ToInt64(dataRow?["OriginalId"], 0);
            sequenceNo = NullableConvert.ToInt64(dataRow?["SequenceNo"], 0);
            folioNumber = NullableConvert.String(dataRow?["folioNumber"]);
            dateUtc = NullableConvert.ToDateTime(dataRow?["dateUtc"], DateTimeKind.Utc);
            freewayRequestId = NullableConvert.String(dataRow?["freewayRequestId"]);
            allowIncrAuth = NullableConvert.ToBoolean(dataRow?["allowIncrAuth"], false);
            amount = NullableConvert.ToDecimal(dataRow?["amount"], 0);
            authorizedAmount = NullableConvert.ToDecimal(dataRow?["authorizedAmount"], 0);
            capturedAmount = NullableConvert.ToDecimal(dataRow?["capturedAmount"], 0);
            opiTransType = NullableConvert.String(dataRow?["opiTransType"]);
            opiCheckInDate = NullableConvert.String(dataRow?["opiCheckInDate"]);
            token = NullableConvert.String(dataRow?["token"]);
            posResponse = NullableConvert.String(dataRow?["posResponse"]);
            // The column name differs from the property name here and for dccSelection below, so
            // renaming either side means updating this mapping.
            expiryDate = NullableConvert.String(dataRow?["exp"]);
            // These three conversions pass no fallback and feed nullable properties, so an absent
            // DCC value can stay distinct from false or zero.
            dccSelected = NullableConvert.ToBoolean(dataRow?["dccSelection"]);
            foreignAmount = NullableConvert.ToDecimal(dataRow?["foreignAmount"]);
            foreignCurrency = NullableConvert.String(dataRow?["foreignCurrency"]);
            exchangeRate = NullableConvert.String(dataRow?["exchangeRate"]);

        }

        public long id { get; set; }

        public long originalId { get; set; }

        /// <summary>
        /// internal row count identifier.  earlier rows are processed first.
        /// </summary>
        public long sequenceNo { get; set; }

        public string folioNumber { get; set; }

        public DateTime? dateUtc { get; set; }

        /// <summary>
        /// Only stored after a successful request has been processed.
        /// </summary>
        public string freewayRequestId { get; set; }

        public bool allowIncrAuth { get; set; }

        public decimal amount { get; set; }

        public decimal authorizedAmount { get; set; }

        public decimal capturedAmount { get; set; }

        public string opiTransType { get; set; }

        public string opiCheckInDate { get; set; }

        public string token { get; set; }

        public string posResponse { get; set; }

        public string expiryDate { get; set; }

        public bool? dccSelected { get; set; }

        public decimal? foreignAmount { get; set; }

        public string foreignCurrency { get; set; }

        public string exchangeRate { get; set; }

        /// <summary>
        /// Not read by the DataRow constructor; it stays null unless a caller sets it.
        /// </summary>
        public DateTime? transDateTime { get; set; }

    }
}
