/*
 * Stores and looks up OPI transaction rows in SQL Server through stored procedures. Each method
 * opens its own DataAccessBase on the "FCC" name inside a using block, and the class has no
 * fields, so no connection or other state carries over between calls. Add writes a row and returns
 * its new id. The lookup methods each return one DataRow keyed by original id, sequence number,
 * folio, or folio plus token. BeginRequest and CheckRequestInFlight record and test a sequence
 * number, and the last two methods remove stored rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using ZENLEVIO.DorneMex.Common.SqlServer;

namespace OperaServiceLibrary.OpiAdapter
{
    internal class OpiSqlServer : IOpiDatabase, IDisposable
    {
        #region Closing Stuff


        /// <summary>
        /// Does nothing because the class holds no resources; each method releases its own
        /// DataAccessBase, so callers can still use a using block safely.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        public int Add(OpiDataRow opiDataRow)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                var id = DataAccessBase.MakeOutputParameter("@id", SqlDbType.BigInt);

                // The expiry date is sent as a fixed-length Char of 4 rather than leaving
                // SqlClient to infer the type and size from the string value.
                var csParam = new SqlParameter("@expDate", SqlDbType.Char, 4);
                csParam.Value = opiDataRow.expiryDate;

                da.ExecuteNonQuery(CommandType.StoredProcedure, "Opi_Add2",
                       new SqlParameter("@OriginalId", opiDataRow.originalId),
                       new SqlParameter("@SequenceNo", opiDataRow.sequenceNo),
                       new SqlParameter("@folioNumber", opiDataRow.folioNumber),
                       new SqlParameter("@dateUtc", opiDataRow.dateUtc),
                       new SqlParameter("@freewayRequestId", opiDataRow.freewayRequestId),
                       new SqlParameter("@allowIncrAuth", opiDataRow.allowIncrAuth),
                       new SqlParameter("@amount", opiDataRow.amount),
                       new SqlParameter("@authorizedAmount", opiDataRow.authorizedAmount),
                       new SqlParameter("@capturedAmount", opiDataRow.capturedAmount),
                       new SqlParameter("@opiTransType", opiDataRow.opiTransType),
                       new SqlParameter("@opiCheckInDate", opiDataRow.opiCheckInDate),
                       new SqlParameter("@token", opiDataRow.token),
                       new SqlParameter("@posResponse", opiDataRow.posResponse),
                       new SqlParameter("@dccSelected", opiDataRow.dccSelected),
                       new SqlParameter("@foreignAmount", opiDataRow.foreignAmount),
                       new SqlParameter("@foreignCurrency", opiDataRow.foreignCurrency),
                       new SqlParameter("@exchangeRate", opiDataRow.exchangeRate),
                       new SqlParameter("@TransDateTime", opiDataRow.transDateTime),
                       csParam,
                       id);

                // The BigInt output is read only after the procedure has run, then converted
                // through its string form. A value outside int range makes int.Parse throw
                // OverflowException, and a DBNull output becomes an empty string, which throws
                // FormatException.
                return int.Parse(id.Value.ToString());
            }
        }

        /// <summary>
        /// Sends the original RRN, the new request id and the approved amount to
        /// OPI_RRN_ORACLEBUGFIXER and returns nothing.
        /// </summary>
        public void FixOperaOpiBugForAdjustments(long originalRRN, string newRequestId, decimal approvedAmount)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                da.ExecuteNonQuery(CommandType.StoredProcedure, "OPI_RRN_ORACLEBUGFIXER",
                       new SqlParameter("@OriginalId", originalRRN),
                       new SqlParameter("@RequestID", newRequestId),
                       new SqlParameter("@approvedAmount", approvedAmount));
            }
        }

        public DataRow GetLastByOriginalId(long originalId)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastByOriginalId",
                    new SqlParameter("@OriginalId", originalId));
            }
        }

        public System.Data.DataRow GetLastBySequenceNo(long SequenceNo, DateTime originalTime)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                // DateTime.MinValue (year 1) lies below SQL Server's datetime floor of 1753-01-01,
                // so an unset time is replaced with SqlDateTime.MinValue before it is sent as a
                // parameter.
                if (originalTime == DateTime.MinValue)
                {
                    var sqlMinDate = System.Data.SqlTypes.SqlDateTime.MinValue;
                    originalTime = sqlMinDate.Value;
                }
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastBySequenceNo",
                new SqlParameter("@SequenceNo", SequenceNo),
                    new SqlParameter("@OriginalTime", originalTime));
            }
        }

        /// <summary>
        /// Same key as GetLastByOriginalId but runs a separate procedure; which rows it skips is
        /// decided there.
        /// </summary>
        public DataRow GetLastNonCaptureByOriginalId(long originalId)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastNonCaptureByOriginalId",
                    new SqlParameter("@OriginalId", originalId));
            }
        }

        public DataRow GetLastByValues(string folioNumber, string token)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastByValues",
                    new SqlParameter("@folioNumber", folioNumber),
                    new SqlParameter("@token", token));
            }
        }
        public DataRow GetLastByFolio(string folioNumber)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastByFolio",
                    new SqlParameter("@folioNumber", folioNumber));
            }
        }

        /// <summary>
        /// Same key as GetLastByValues but runs a separate procedure.
        /// </summary>
        public DataRow GetLastNonCaptureByValues(string folioNumber, string token)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_GetLastNonCaptureByValues",
                    new SqlParameter("@folioNumber", folioNumber),
                    new SqlParameter("@token", token));
            }
        }

        public void BeginRequest(long sequenceNumber)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                // Runs the procedure only for its effect; any row that ExecuteDataRow returns is
                // discarded.
                da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_BeginRequest",
                        new SqlParameter("@SequenceNumber", sequenceNumber));
            }
        }

        public bool CheckRequestInFlight(long sequenceNumber)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                // Returns true exactly when ExecuteDataRow gives back a non-null row for this
                // sequence number, and false when it returns null.
                return da.ExecuteDataRow(CommandType.StoredProcedure, "Opi_CheckRequestInFlight",
                        new SqlParameter("@SequenceNumber", sequenceNumber)) != null;
            }
        }

        public void DeleteBeforeDate(DateTime deleteDate)
        {
            using (var da = new DataAccessBase("FCC"))
            {
                // The cutoff date goes to Opi_PruneOldEntries, which decides which rows count as
                // older and removes them.
                da.ExecuteNonQuery(CommandType.StoredProcedure, "Opi_PruneOldEntries",
                       new SqlParameter("@pruneDate", deleteDate));
            }
        }

        public void Truncate()
        {
            using (var da = new DataAccessBase("FCC"))
            {
                // Takes no parameters, so one call affects the whole store that
                // Opi_TruncateDatabase covers.
                da.ExecuteNonQuery(CommandType.StoredProcedure, "Opi_TruncateDatabase");
            }
        }

    }
}
