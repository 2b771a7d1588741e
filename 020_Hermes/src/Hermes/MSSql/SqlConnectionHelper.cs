/*
 * Pairs a SqlConnection with a SqlTransaction, and CreateCommand returns a command with no text
 * yet that is bound to both, so the statements it runs execute under that transaction.
 */
using System.Data.SqlClient;
namespace Hermes.MSSql
{
    internal class SqlConnectionHelper
    {
        public readonly SqlConnection Connection;
        public readonly SqlTransaction Transaction;

        public SqlConnectionHelper(SqlConnection connection, SqlTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, Connection, Transaction);
        }
    }
}
