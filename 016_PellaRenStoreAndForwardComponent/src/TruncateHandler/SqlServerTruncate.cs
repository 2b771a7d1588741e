using System.Data;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace PellaRen.StoreAndForwardComponent.TruncateHandler
{
    /// <summary>
    /// Deletes every row of the hermes tables in one transaction, with purgeTimeout seconds as
    /// the command timeout.
    /// </summary>
    internal class SqlServerTruncate : ITruncate
    {
        private readonly string _connectionString;
        private readonly int _purgeTimeout;

        public SqlServerTruncate(string connectionString, int purgeTimeout)
        {
            _connectionString = connectionString;
            _purgeTimeout = purgeTimeout;
        }

        public void TruncateDatabase()
        {
            using (var da = new DataAccessBase(_connectionString, false) { Timeout = _purgeTimeout })
            using (var tx = da.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                da.ExecuteNonQuery(CommandType.Text,
                    "delete from hermes.SafTransResult; delete from hermes.SafTrans; delete from hermes.CbrCache;");
                tx.Commit();
            }
        }
    }
}
