using System;
using System.Data;
using System.IO;
using OperaServiceLibrary.Data;
using WelsaLor.Logging;
using Xunit;

namespace Enterprise.Tests.WelsaLorLogging
{
    /// <summary>
    /// The request log kept in SQLite, in the Log.db schema the service creates.
    /// </summary>
    public class LogSqliteTests
    {
        [Fact]
        public void EntriesAreStoredAndThoseBeforeADateRemoved()
        {
            string path = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N") + ".db");
            var database = new LogSqliteDatabase(path, _ => { });
            try
            {
                var log = new LogSqlite(database.Manager);
                ILogDatabase sink = log;
                sink.Add(new DateTime(2026, 1, 5, 10, 0, 0), "Sale", 17, "M-1", 250, "R-1", DateTime.MaxValue,
                    "<req/>", "<rsp/>", "<freewayReq/>", "<freewayRsp/>", null, "100", "Transaction");
                sink.Add(new DateTime(2026, 1, 9, 10, 0, 0), "Sale", 18, "M-2", 120, "R-2", new DateTime(2026, 1, 9, 10, 0, 1),
                    "<req/>", "<rsp/>", null, null, "declined", "201", "Transaction");

                log.DeleteBeforeDate(new DateTime(2026, 1, 8));

                DataTable rows;
                using (var tx = database.Manager.BeginTransaction())
                    rows = database.Manager.ExecuteDataTable(tx, "select transactionNumber, requestId, finishDate, errorMessage, responseCode from Log;");
                Assert.Equal(1, rows.Rows.Count);
                Assert.Equal(18L, rows.Rows[0]["transactionNumber"]);
                Assert.Equal("R-2", rows.Rows[0]["requestId"]);
                Assert.Equal("2026-01-09 10:00:01.000", rows.Rows[0]["finishDate"]);
                Assert.Equal("declined", rows.Rows[0]["errorMessage"]);
            }
            finally
            {
                database.Dispose();
                File.Delete(path);
            }
        }
    }
}
