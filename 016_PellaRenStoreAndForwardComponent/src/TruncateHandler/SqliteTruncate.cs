using System;
using System.Data.SQLite;
using System.IO;

namespace PellaRen.StoreAndForwardComponent.TruncateHandler
{
    /// <summary>
    /// Deletes every row of the SQLite store in one transaction, waiting up to purgeTimeout
    /// seconds for other connections. The file is found as Hermes finds it.
    /// </summary>
    internal class SqliteTruncate : ITruncate
    {
        private readonly string _connectionString;
        private readonly int _purgeTimeout;

        public SqliteTruncate(string connectionString, int purgeTimeout)
        {
            var builder = new SQLiteConnectionStringBuilder(connectionString);
            var dataSource = builder.DataSource;
            if (!string.IsNullOrEmpty(dataSource) && dataSource[0] != ':' && !Path.IsPathRooted(dataSource))
            {
                builder.DataSource = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Pellaren\\Atlas\\Databases", dataSource);
            }
            _connectionString = builder.ToString();
            _purgeTimeout = purgeTimeout;
        }

        public void TruncateDatabase()
        {
            using (var conn = new SQLiteConnection(_connectionString).OpenAndReturn())
            using (var trans = conn.BeginTransaction())
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandTimeout = _purgeTimeout;
                cmd.CommandText = "delete from saftransresult; delete from saftrans; delete from cbrcache;";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }
    }
}
