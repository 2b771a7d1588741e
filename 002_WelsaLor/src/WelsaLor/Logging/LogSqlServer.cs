/*
 * Adds and purges log records in a SQL Server database through three stored procedures. Each call
 * opens its own DataAccessBase on the "FCC" connection key and disposes it when done. The class
 * keeps no state between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace WelsaLor.Logging
{
    public class LogSqlServer : ILogDatabase, IDisposable
    {
        private const string FccSqlConnectionKey = "FCC";

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public void Add(DateTime startDate, string entryType, long? transactionId,
                        string merchantReferenceCode, long processorTime, string requestId, DateTime finishDate,
                        string fccRequest, string fccResponse, string processorRequest,
                        string processorResponse, string errorMessage, string responseCode, string requestType)
        {
            // A new data access object per call means concurrent calls share no instance here.
            using (var logDb = new DataAccessBase(FccSqlConnectionKey))
            {
                logDb.ExecuteNonQuery(CommandType.StoredProcedure, "Log_Add",
                                      new SqlParameter("@startDate", startDate),
                                      new SqlParameter("@entryType", entryType),
                                      new SqlParameter("@transactionNumber", transactionId),
                                      new SqlParameter("@merchantReferenceCode", merchantReferenceCode),
                                      new SqlParameter("@processorTime", processorTime),
                                      new SqlParameter("@requestId", requestId),
                                      new SqlParameter("@finishDate",
                                                       (finishDate == DateTime.MaxValue) ? null : (DateTime?) finishDate),
                                      new SqlParameter("@fccRequest", fccRequest),
                                      new SqlParameter("@fccResponse", fccResponse),
                                      new SqlParameter("@processorRequest", processorRequest),
                                      new SqlParameter("@processorResponse", processorResponse),
                                      new SqlParameter("@errorMessage", errorMessage),
                                      new SqlParameter("@responseCode", responseCode),
                                      new SqlParameter("@requestType", requestType)
                    );
            }
        }

        /// <summary>
        /// Sends the cutoff date to Log_DeleteBeforeDate; the procedure decides which rows are
        /// removed.
        /// </summary>
        public void DeleteBeforeDate(DateTime deleteDate)
        {
            using (var logDb = new DataAccessBase(FccSqlConnectionKey))
            {
                logDb.ExecuteNonQuery(CommandType.StoredProcedure, "Log_DeleteBeforeDate",
                                      new SqlParameter("@deleteDate", deleteDate)
                    );
            }
        }

        /// <summary>
        /// Calls Log_TruncateDatabase with no parameters.
        /// </summary>
        public void Truncate()
        {
            using (var logDb = new DataAccessBase(FccSqlConnectionKey))
            {
                logDb.ExecuteNonQuery(CommandType.StoredProcedure, "Log_TruncateDatabase");
            }
        }
    }
}
