/*
 * Keeps the mapping between PosiTouch IDs, request types and request IDs in SQL Server through
 * stored procedures on the "FCC" connection, offering the same IPosiTouchDatabase operations as
 * the SQLite class. Each method opens its own DataAccessBase and disposes it on return, so no
 * connection or state is kept between calls and the methods need no set order.
 */
using System.Data;
using System.Data.SqlClient;
using ZENLEVIO.DorneMex.Common;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace OperaServiceLibrary.PosiTouch
{
    class PosiTouchSqlServer : IPosiTouchDatabase
    {
        /// <summary>
        /// Empty because the class holds no fields; each method releases what it opened.
        /// </summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// Callers in PosiTouchFCCMessage read the result through ?[...], so a missing row counts
        /// as no stored request.
        /// </summary>
        public DataRow GetRequest(string posiTouchId, int requestType)
        {
            using (var dac = new DataAccessBase("FCC"))
            {
                return dac.ExecuteDataRow(
                  CommandType.StoredProcedure,
                  "PosiTouch_GetRequest",
                  new SqlParameter("@posiTouchId", posiTouchId),
                  new SqlParameter("@requestType", requestType));
            }
        }

        /// <summary>
        /// The debit flag is sent as 1 or 0, the same integer form the SQLite implementation
        /// writes.
        /// </summary>
        public void AddRequest(string requestId, string posiTouchId, int requestType, bool isDebit)
        {
            using (var dac = new DataAccessBase("FCC"))
            {
                dac.ExecuteNonQuery(
                    CommandType.StoredProcedure,
                    @"PosiTouch_AddRequest",
                    new SqlParameter("@requestId", requestId),
                    new SqlParameter("@posiTouchId", posiTouchId),
                    new SqlParameter("@requestType", requestType),
                    new SqlParameter("@isDebit", isDebit ? 1 : 0)
                    );
            }
        }
        public void UpdateRequest(string requestId, string posiTouchId, int requestType)
        {
            using (var dac = new DataAccessBase("FCC"))
            {
                dac.ExecuteNonQuery(
                    CommandType.StoredProcedure,
                    @"Positouch_UpdateRequest",
                    new SqlParameter("@requestId", requestId),
                    new SqlParameter("@posiTouchId", posiTouchId),
                    new SqlParameter("@requestType", requestType)
                    );
            }
        }
        /// <summary>
        /// Unlike the SQLite version, which compares against a yyyy-MM-dd string, the full DateTime
        /// is handed to the procedure, including any time-of-day part.
        /// </summary>
        public void DeleteBeforeDate(System.DateTime deleteDate)
        {
            using (var dac = new DataAccessBase("FCC"))
            {
                dac.ExecuteNonQuery(
                    CommandType.StoredProcedure,
                    @"PosiTouch_PruneOldEntries",
                    new SqlParameter("@pruneDate", deleteDate)
                    );
            }
        }

        public void Truncate()
        {
            using (var dac = new DataAccessBase("FCC"))
            {
                dac.ExecuteNonQuery(
                    CommandType.StoredProcedure,
                    "PosiTouch_TruncateDatabase"
                    );
            }
        }
    }
}
