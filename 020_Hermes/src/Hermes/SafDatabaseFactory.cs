/*
 * Creates the SAF database provider, SQLite or T-SQL, from the given logger and connection string.
 */
using System.Diagnostics.CodeAnalysis;
using Hermes.MSSql;
using Hermes.SQLite;

namespace Hermes {
    public static class SafDatabaseFactory {
        public static ISafDatabase OpenSqliteDatabase(ILogger logger, string connectionString) {
            return new SQLiteSafDatabase(logger, connectionString);
        }
        public static ISafDatabase OpenTsqlDatabase(ILogger logger, string connectionString) {
            return new TSqlSafDatabase(logger, connectionString);
        }
    }
}
